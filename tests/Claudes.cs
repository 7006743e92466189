using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tandem.Tests
{
    // The Claude Desktop stand-in of stubs/claude, installed in the test HOME, and the processes
    // the tests start from it.
    static class Claudes
    {
        public static readonly string StandIn = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "../../../../stubs/claude/bin/Debug/net48/claude.exe"));

        public static string Install(string folder, string name = "claude.exe")
        {
            string exe = System.IO.Path.Combine(folder, name);
            Directory.CreateDirectory(folder);
            File.Copy(StandIn, exe, true);
            return exe;
        }

        public static string InstallClassic(string version)
        {
            return Install(System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude", "app-" + version));
        }

        // What get gives once it is not null or zero, asked every 100 ms for 10 s
        public static T Until<T>(Func<T> get, string what)
        {
            for (int i = 0; i < 100; i++)
            {
                T found = get();
                if (!EqualityComparer<T>.Default.Equals(found, default(T))) return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No " + what);
        }

        // The running Claude of that profile, once it shows up
        public static RunningClaude WaitFor(Profile p, Func<RunningClaude, bool> ready = null)
        {
            return Until(() =>
            {
                RunningClaude r = ClaudeApp.Find(p, ClaudeApp.GetRunning());
                return r != null && (ready == null || ready(r)) ? r : null;
            }, "Claude for " + p.Name);
        }

        // The main window of that Claude, once it shows
        public static IntPtr WindowOf(int pid)
        {
            return Until(() => Win32.MainWindowOf(pid), "window for " + pid);
        }

        // Presses "New Code session" in the profile's Claude and waits for the session.
        public static RunningClaude NewSession(Profile p)
        {
            RunningClaude running = WaitFor(p);
            X.Click(WindowOf(running.Pid), 92, 108);
            return WaitFor(p, r => r.Sessions == running.Sessions + 1);
        }

        public static string[] Read(int pid, string what)
        {
            return File.ReadAllText("/proc/" + pid + "/" + what).TrimEnd('\0').Split('\0');
        }

        // The processes with an argument that fits
        public static List<int> Started(Func<string, bool> fits)
        {
            List<int> found = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(System.IO.Path.GetFileName(dir), out pid)) continue;
                try { if (Array.Exists(Read(pid, "cmdline"), a => fits(a))) found.Add(pid); }
                catch (IOException) { }         // it ended meanwhile
            }
            return found;
        }

        // Ends every process run from a claude.exe under the test HOME, and the terminals opened.
        public static void EndAll()
        {
            foreach (int pid in Started(a => a.StartsWith(Home.Path) && a.EndsWith("claude.exe") || a.StartsWith("Claude Code - ")))
            {
                try { Process.GetProcessById(pid).Kill(); }
                catch (Exception) { }
            }
        }
    }
}
