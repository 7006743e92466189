/*
 * Starts the program either as its window or as a one-shot command chosen by the first argument,
 * and returns 0 on success or 1 on failure. Each command reads the profile list from Store and
 * then calls ClaudeApp to start, stop, arrange or inspect the running app instances. A plain start
 * holds a named mutex so only one window exists per session, and a later plain start signals that
 * window to show itself. Errors from --list and --help go to the console through Print, and all
 * other errors go to a message box.
 */
using System;
using System.Windows.Forms;

namespace Tandem
{
    internal static class Program
    {
        /// <summary>
        /// The usage text is also appended to argument errors, so a wrong call shows how to use the
        /// program.
        /// </summary>
        const string Help =
            AppInfo.Title + " - run several Claude Desktop accounts side by side.\n\n" +
            "  Tandem.exe                  open the window\n" +
            "  Tandem.exe --launch NAME    start one profile, or bring it to the front\n" +
            "  Tandem.exe --stop NAME      stop one profile and everything it started\n" +
            "  Tandem.exe --side-by-side   put the open Claude windows next to each other\n" +
            "  Tandem.exe --list           print the profiles and their state\n";

        [STAThread]
        static int Main(string[] args)
        {
            // Both settings must be made before any form or message box is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // List and Help print to the console, so their errors go there too
            bool asConsole = args.Length > 0 && (args[0] == "--list" || args[0] == "--help");

            try
            {
                if (args.Length == 0) return RunWindow(null);

                switch (args[0])
                {
                    case "--launch":
                        return Launch(Argument(args));

                    case "--stop":
                    {
                        ClaudeApp.Stop(Named(Argument(args)));
                        return 0;
                    }

                    case "--side-by-side":
                    {
                        ClaudeApp.SideBySide(
                            Store.Load().Profiles,
                            Screen.PrimaryScreen.WorkingArea);
                        return 0;
                    }

                    case "--list":
                        return List();

                    case "--snapshot":
                        // The value is passed to MainForm as a path, and RunWindow then skips the
                        // single-instance mutex for this run.
                        return RunWindow(Argument(args));

                    case "--help":
                        Print(Help);
                        return 0;
                }

                // Reached only when no case returned, and since asConsole is false here, the
                // message and the usage text appear in a message box.
                throw new ArgumentException("Unknown option " + args[0] + "\n\n" + Help);
            }
            catch (Exception e)
            {
                if (asConsole)
                {
                    Print("Error: " + e.Message);
                }
                else
                {
                    MessageBox.Show(e.Message, AppInfo.Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Any failure, from a bad argument to a damaged settings file, ends with exit code
                // 1.
                return 1;
            }
        }

        // The value that follows an option
        private static string Argument(string[] args)
        {
            // A value made only of spaces counts as missing, so "--launch ' '" fails here rather
            // than in the profile lookup.
            if (args.Length < 2 || args[1].Trim() == "")
            {
                throw new ArgumentException(args[0] + " needs a value.\n\n" + Help);
            }
            return args[1];
        }

        // The profile with that name. Case is ignored.
        private static Profile Named(string name)
        {
            Profile p = Store.Load().Find(name);
            if (p == null)
            {
                throw new ArgumentException("There is no profile named '" + name + "'.");
            }
            return p;
        }

        private static int RunWindow(string snapshotPath)
        {
            // Init has to run first because the window and dialogs use the fonts and the Scale
            // factor it sets.
            Ui.Init();

            if (snapshotPath != null)
            {
                // A snapshot run skips the single-instance check
                Application.Run(new MainForm(Store.Load(), snapshotPath));
                return 0;
            }

            bool first;
            // The Local\ prefix makes the mutex per logon session, and first is true only when
            // this call created it, so another user's window does not block this one.
            using (System.Threading.Mutex guard = new System.Threading.Mutex(
                true, @"Local\TandemForClaude.Window", out first))
            {
                if (!first)
                {
                    // A second run wakes the window that is already open instead of making a new one
                    try
                    {
                        // If the event cannot be opened, for example because the other window has
                        // not created it yet, the error is swallowed and this run still exits with
                        // 0.
                        using (System.Threading.EventWaitHandle h = System.Threading.EventWaitHandle
                            .OpenExisting(MainForm.ShowEventName))
                        {
                            h.Set();
                        }
                    }
                    catch { }
                    return 0;
                }

                // The mutex stays held until the window closes and the using block disposes it.
                Application.Run(new MainForm(Store.Load(), null));
                GC.KeepAlive(guard);
            }
            return 0;
        }

        // Starts one profile from the command line; for a Start menu or Desktop shortcut
        private static int Launch(string name)
        {
            Profile p = Named(name);
            ClaudeApp.StartOrActivate(p);
            if (!string.IsNullOrEmpty(p.Color))
            {
                // Skipped when the profile has no highlight colour, so a plain profile returns as
                // soon as it is started or activated.
                ClaudeApp.WaitAndPaintAccent(p);
            }
            return 0;
        }

        private static int List()
        {
            var running = ClaudeApp.GetRunning();
            foreach (Profile p in Store.Load().Profiles)
            {
                // Running instances are fetched once and matched per profile, not looked up again
                // for each one.
                RunningClaude inst = ClaudeApp.Find(p, running);
                string state = inst == null
                    ? "not running"
                    : "running (pid " + inst.Pid + ", Code sessions: " + inst.Sessions + ")";
                // Columns are left-aligned at 14 and 40 characters, so a longer name or state
                // pushes the rest of the line along.
                Print(string.Format("{0,-14} {1,-40} {2}",
                    p.Name, state, p.IsDefault ? "(normal Claude install)" : p.Dir));
            }
            return 0;
        }

        // Output to the console. There is none in the program's own window, so attach to the parent one.
        private static void Print(string text)
        {
            try
            {
                IntPtr h = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
                // A process started from a window has no standard output, which shows up as a zero
                // handle or as -1, the invalid handle value.
                if (h == IntPtr.Zero || h == new IntPtr(-1))
                {
                    // An argument of -1 attaches to the console of the parent process, so output
                    // appears in the shell that ran the command.
                    Win32.AttachConsole(-1);
                }
                Console.WriteLine(text);
            }
            catch
            {
            }
        }
    }
}
