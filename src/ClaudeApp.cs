using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tandem
{
    // A running top-level Claude Desktop process.
    class RunningClaude
    {
        public int Pid;
        public string Dir;      // null: the default profile
        public int Sessions;    // Claude Code sessions under it, which is work to cut short
    }

    static class ClaudeApp
    {
        // Publisher id of the Microsoft Store package.
        public const string PublisherId = "pzs8sxrjxfjjc";

        // Once the exe has been found it is kept, so the process sweep below and every launch
        // agree about whether a running Claude is "one of ours".
        static string cachedExe;

        // The Store install first, then the classic installer, then whatever Claude is already running.
        public static string FindExe()
        {
            // The cached path is checked on disk again, so an uninstall or a move to a new folder
            // triggers a fresh search.
            if (cachedExe != null && File.Exists(cachedExe)) return cachedExe;

            // The first finder that returns a path wins, so a Store install takes precedence over
            // a classic one even if both exist.
            string exe = FindStoreExe() ?? FindClassicExe() ?? FindRunningExe();
            if (exe == null)
                throw new FileNotFoundException(
                    "Claude Desktop was not found on this PC. Install it from claude.ai/download, open it once, then try again.");

            cachedExe = exe;
            return exe;
        }

        // Most machines: the install location under WindowsApps is recorded in a per-package registry
        // key, so there may be several (one per upgrade) and the newest version wins.
        static string FindStoreExe()
        {
            string best = null;
            Version bestVersion = null;

            using (RegistryKey repo = Registry.CurrentUser.OpenSubKey(
                       @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages"))
            {
                if (repo == null) return null;

                foreach (string key in repo.GetSubKeyNames())
                {
                    if (!key.StartsWith("Claude_", StringComparison.OrdinalIgnoreCase)) continue;
                    // The key has the form Claude_<version>_..__<publisher>. Both ends are checked
                    // so a package named Claude from another publisher is skipped.
                    if (!key.EndsWith("__" + PublisherId, StringComparison.OrdinalIgnoreCase)) continue;

                    using (RegistryKey pkg = repo.OpenSubKey(key))
                    {
                        string root = pkg == null ? null : pkg.GetValue("PackageRootFolder") as string;
                        if (string.IsNullOrEmpty(root)) continue;

                        string candidate = Path.Combine(root, @"app\Claude.exe");
                        if (!File.Exists(candidate)) continue;

                        Version version;
                        // A version that won't parse counts as 0.0. It still wins when it is the
                        // only candidate, and loses to any parsed one.
                        Match m = Regex.Match(key, @"^Claude_([\d.]+)_");
                        if (!m.Success || !Version.TryParse(m.Groups[1].Value, out version))
                            version = new Version(0, 0);

                        // Strictly greater, so on a tie the key seen first is kept.
                        if (best == null || version > bestVersion)
                        {
                            best = candidate;
                            bestVersion = version;
                        }
                    }
                }
            }

            return best;
        }

        // The pre-Store installer put it in %LOCALAPPDATA%\AnthropicClaude, one app-<version>
        // folder per build; the newest one wins.
        static string FindClassicExe()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude");
            if (!Directory.Exists(root)) return null;

            string best = null;
            Version bestVersion = null;

            foreach (string dir in Directory.GetDirectories(root, "app-*"))
            {
                string exe = Path.Combine(dir, "claude.exe");
                if (!File.Exists(exe)) continue;

                Version version;
                // Substring(4) drops the "app-" prefix, so "app-0.9.3" parses as 0.9.3.
                if (!Version.TryParse(Path.GetFileName(dir).Substring(4), out version))
                    version = new Version(0, 0);

                if (best == null || version > bestVersion)
                {
                    best = exe;
                    bestVersion = version;
                }
            }

            if (best != null) return best;

            // Used only when no app-* folder holds an exe.
            string legacy = Path.Combine(root, "claude.exe");
            return File.Exists(legacy) ? legacy : null;
        }

        // Last resort: a running Claude tells us exactly which binary it is.
        static string FindRunningExe()
        {
            foreach (ProcessRow row in QueryProcesses())
                if (IsDesktopExe(row.Path)) return row.Path;
            return null;
        }

        // The one definition of "a Claude Desktop process", shared with GetRunning so that launching
        // can never disagree with the process sweep about which Claudes are ours.
        static bool IsDesktopExe(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The cached path counts even when neither pattern matches it.
            if (cachedExe != null && string.Equals(path, cachedExe, StringComparison.OrdinalIgnoreCase)) return true;
            return StoreExe.IsMatch(path) || ClassicExe.IsMatch(path);
        }

        public static string VersionText()
        {
            try
            {
                string exe = FindExe();
                Match m = Regex.Match(exe, @"\\Claude_([\d.]+)_");
                if (m.Success)
                {
                    // The package version is four fields and ends in .0, which nobody writes.
                    string v = m.Groups[1].Value;
                    return v.EndsWith(".0") ? v.Substring(0, v.Length - 2) : v;
                }
                // Any failure, including no exe being found, gives an empty string.
                return FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "";
            }
            catch { return ""; }
        }

        // ---------------------------------------------------------------------------------
        // Finding the ones that are already open. One WMI query returns every claude.exe with its
        // command line, which is where --user-data-dir lives, then we join them up by PID.
        // ---------------------------------------------------------------------------------
        static readonly Regex StoreExe  = new Regex(@"\\WindowsApps\\Claude_[^\\]+\\app\\claude\.exe$", RegexOptions.IgnoreCase);
        static readonly Regex ClassicExe = new Regex(@"\\AnthropicClaude\\(app-[^\\]+\\)?claude\.exe$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 holds a quoted value and group 2 an unquoted one. An unquoted value ends at the
        /// first whitespace.
        /// </summary>
        static readonly Regex DataDirArg = new Regex(@"--user-data-dir=(?:""([^""]+)""|(\S+))");

        class ProcessRow { public int Pid, Parent; public string Path, Command; }

        static List<ProcessRow> QueryProcesses()
        {
            var rows = new List<ProcessRow>();
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT ProcessId, ParentProcessId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name = 'claude.exe'"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject obj in results)
                {
                    // Each WMI object is disposed as soon as its four fields are copied out.
                    using (obj)
                    {
                        ProcessRow row = new ProcessRow();
                        // WMI returns these as unsigned numbers, hence Convert rather than a cast.
                        row.Pid     = Convert.ToInt32(obj["ProcessId"]);
                        row.Parent  = Convert.ToInt32(obj["ParentProcessId"]);
                        row.Path    = obj["ExecutablePath"] as string;
                        row.Command = obj["CommandLine"] as string;
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        // Sessions counts the Claude Code processes directly under each top Electron process;
        // the helper processes carry --type= and are skipped.
        public static List<RunningClaude> GetRunning()
        {
            var all = QueryProcesses();
            var running = new List<RunningClaude>();

            foreach (ProcessRow row in all)
            {
                // A process without a readable command line is skipped, because its profile can't
                // be told from it.
                if (row.Command == null || row.Command.Contains("--type=")) continue;
                if (!IsDesktopExe(row.Path)) continue;

                var r = new RunningClaude { Pid = row.Pid };
                Match m = DataDirArg.Match(row.Command);
                if (m.Success)
                    r.Dir = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).TrimEnd('\\');

                // Only direct children started with --output-format count as sessions.
                // Grandchildren do not.
                foreach (ProcessRow child in all)
                    if (child.Parent == row.Pid && child.Command != null && child.Command.Contains("--output-format"))
                        r.Sessions++;

                // One entry per top process. Two processes on the same directory give two entries,
                // and Find returns the first of them.
                running.Add(r);
            }
            return running;
        }

        // The default profile is the one with no user-data-dir.
        public static RunningClaude Find(Profile p, List<RunningClaude> running)
        {
            foreach (RunningClaude r in running)
            {
                // The default profile matches only a process without --user-data-dir. Any other
                // profile needs an equal directory, compared without case or a trailing backslash.
                if (p.IsDefault ? r.Dir == null : r.Dir != null &&
                    string.Equals(r.Dir, p.Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        // Variables that mark a Claude Code session, removed together with the CLAUDE*, ANTHROPIC*,
        // OTEL_* and SENTRY* families when launching from inside one.
        static readonly string[] SessionVariables =
        {
            "AI_AGENT", "BAGGAGE", "API_TIMEOUT_MS", "DISABLE_AUTOUPDATER",
            "DISABLE_MICROCOMPACT", "USE_LOCAL_OAUTH", "USE_STAGING_OAUTH",
            "MCP_CONNECTION_NONBLOCKING", "MCP_SERVER_CONNECTION_BATCH_SIZE",
        };

        static void CleanEnvironment(ProcessStartInfo psi)
        {
            StringDictionary env = psi.EnvironmentVariables;

            // Removed on every launch, not only from inside a session, so the child does not
            // inherit the caller's compatibility settings.
            if (env.ContainsKey("__COMPAT_LAYER")) env.Remove("__COMPAT_LAYER");

            // Only when started from inside a Claude Code session are its variables stripped.
            if (!env.ContainsKey("CLAUDECODE") && !env.ContainsKey("CLAUDE_CODE_ENTRYPOINT")) return;

            // Keys are collected first because removing them while enumerating would throw.
            List<string> victims = new List<string>();
            foreach (string key in env.Keys)
            {
                // Matched in upper case, which is why every SessionVariables entry is upper case.
                string upper = key.ToUpperInvariant();
                if (upper.StartsWith("CLAUDE") || upper.StartsWith("ANTHROPIC")
                    || upper.StartsWith("OTEL_") || upper.StartsWith("SENTRY")
                    || Array.IndexOf(SessionVariables, upper) >= 0)
                    victims.Add(key);
            }
            foreach (string key in victims) env.Remove(key);
        }

        public static void Start(Profile p)
        {
            ProcessStartInfo psi = new ProcessStartInfo(FindExe());
            psi.UseShellExecute = false;

            // The exe under WindowsApps refuses to start with that location as its working directory.
            psi.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // This must run before CLAUDE_CONFIG_DIR is set below, or the CLAUDE prefix rule would
            // strip it again.
            CleanEnvironment(psi);

            if (!p.IsDefault)
            {
                string dir = p.Dir.TrimEnd('\\');
                // Created up front so the first launch of a new profile finds its directory.
                Directory.CreateDirectory(dir);
                psi.Arguments = "--user-data-dir=\"" + dir + "\"";

                psi.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = Path.Combine(dir, ".claude");
            }

            // Only the handle is released. The launch is not waited on.
            using (Process.Start(psi)) { }
        }

        // Restores and foregrounds its main window; if there is none to bring forward, starts it.
        public static void Activate(Profile p, RunningClaude run)
        {
            IntPtr hwnd = Win32.MainWindowOf(run.Pid);
            if (hwnd != IntPtr.Zero)
            {
                Win32.Restore(hwnd);
                // When the window can't be brought to the foreground, or there is none, a second
                // launch is attempted instead.
                if (Win32.SetForegroundWindow(hwnd)) return;
            }
            Start(p);
        }

        public static bool StartOrActivate(Profile p)
        {
            RunningClaude running = Find(p, GetRunning());
            // True only when a new process was started. Activating an existing one returns false.
            if (running != null) { Activate(p, running); return false; }
            Start(p);
            return true;
        }

        public static bool Stop(Profile p)
        {
            RunningClaude run = Find(p, GetRunning());
            if (run == null) return false;

            // /T takes the children too, so nothing is left behind under that PID.
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + run.Pid + " /T /F");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Waiting for taskkill means a following GetRunning no longer sees the profile.
            using (Process taskkill = Process.Start(psi)) { taskkill.WaitForExit(); }
            return true;
        }

        // Colours the border of every window of that Claude in the profile's colour, which is how
        // two side-by-side windows that look identical can be told apart at a glance.
        public static bool PaintAccent(Profile p, RunningClaude run)
        {
            // -1 stays when the profile has no colour and is passed on as is.
            int colour = -1;
            if (!string.IsNullOrEmpty(p.Color))
            {
                Color c = ColorTranslator.FromHtml(p.Color);
                // Packed as 0x00BBGGRR, so #FF8000 becomes 0x0080FF.
                colour = c.R | (c.G << 8) | (c.B << 16);
            }

            bool any = false;
            foreach (IntPtr hwnd in Win32.WindowsOf(run.Pid))
            {
                Win32.SetBorder(hwnd, colour);
                any = true;
            }
            return any;
        }

        // Polls for a while rather than asking once: the window is created some while after the
        // process exists, and may be recreated after it first appears.
        public static void WaitAndPaintAccent(Profile p)
        {
            // At most 60 tries half a second apart. The loop stops after six successful paints,
            // and each success adds a one-second pause, so it can last up to about a minute and a
            // half.
            for (int shown = 0, tries = 0; tries < 60 && shown < 6; tries++)
            {
                Thread.Sleep(500);
                RunningClaude run = Find(p, GetRunning());
                if (run == null) continue;
                if (PaintAccent(p, run)) { shown++; Thread.Sleep(1000); }
            }
        }

        // Puts each running Claude window side by side on the work area, which is how you would
        // actually want to use several accounts at once.
        public static int SideBySide(List<Profile> profiles, Rectangle area)
        {
            List<RunningClaude> running = GetRunning();
            List<IntPtr> windows = new List<IntPtr>();

            foreach (Profile p in profiles)
            {
                RunningClaude r = Find(p, running);
                if (r == null) continue;
                IntPtr w = Win32.MainWindowOf(r.Pid);
                // Profiles whose process has no main window are left out of the layout.
                if (w != IntPtr.Zero) windows.Add(w);
            }

            if (windows.Count < 2)
                throw new InvalidOperationException(
                    "Open at least two Claude windows first. A window that is hidden in the tray does not count: press Bring to front on it.");

            // Integer division, so 1920 split three ways gives 640 each. Any remainder is left
            // empty at the right edge.
            int width = area.Width / windows.Count;
            for (int i = 0; i < windows.Count; i++)
                Win32.Place(windows[i], area.Left + i * width, area.Top, width, area.Height);
            return windows.Count;
        }

        // Opens a PowerShell with the profile's Claude Code config directory set.
        public static void OpenTerminal(Profile p)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // The name goes into a cmd command line, so characters cmd would interpret are dropped.
            string title = Regex.Replace(p.Name ?? "", "[\"&|<>^%]", "");

            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"));
            // start treats the first quoted argument as the window title, so the title has to come
            // before /D.
            psi.Arguments = "/c start \"Claude Code - " + title + "\" /D \""
                          + home
                          + "\" powershell.exe -NoLogo -NoExit";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // This runs before CLAUDE_CONFIG_DIR is set, for the same reason as in Start.
            CleanEnvironment(psi);

            if (!p.IsDefault)
                psi.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = p.ConfigDir;

            using (Process.Start(psi)) { }
        }
    }
}
