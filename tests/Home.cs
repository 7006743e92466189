using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Every test shares the one HOME of tests.runsettings, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tandem.Tests
{
    // The test HOME, emptied of what an earlier test left, and the built Tandem.exe run in it.
    static class Home
    {
        public static string Path
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        public static void Clear()
        {
            if (!Path.StartsWith("/tmp/")) throw new InvalidOperationException("HOME is not the tests' own: " + Path);
            Directory.CreateDirectory(Path);
            foreach (string dir in Directory.GetDirectories(Path)) Directory.Delete(dir, true);
        }

        // Runs Tandem.exe as a user does; returns its exit code and what it printed.
        public static int Tandem(out string output, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono");
            psi.Arguments = "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tandem.exe") + "\"";
            foreach (string arg in args) psi.Arguments += " \"" + arg + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // A Claude it starts holds on to the output, so it is not read to its end.
                System.Threading.Tasks.Task<string> read = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("Tandem.exe " + psi.Arguments); }
                output = read.Wait(1000) ? read.Result : "";
                return p.ExitCode;
            }
        }
    }
}
