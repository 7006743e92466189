using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Tandem.Tests
{
    public class ClaudeAppTests : IDisposable
    {
        public ClaudeAppTests() { Home.Clear(); }

        public void Dispose() { Claudes.EndAll(); }

        [Fact]
        public void LaunchGivesEachProfileItsFolderAndCleansTheEnvironment()
        {
            Claudes.InstallClassic("0.14.10");
            Store store = Store.Load();
            Profile work = store.Add("my work");
            // The variables a Claude Code session sets in its own environment are set to 1 here.
            // This checks that a launched Claude does not inherit them. CLAUDE_CONFIG_DIR is in
            // the list, but a folder profile must get it back with its own value.
            string[] session = { "CLAUDECODE", "ANTHROPIC_MODEL", "OTEL_EXPORTER", "SENTRY_DSN", "AI_AGENT", "CLAUDE_CONFIG_DIR" };
            foreach (string name in session) Environment.SetEnvironmentVariable(name, "1");
            // This variable is outside the list, so it must reach the child unchanged.
            Environment.SetEnvironmentVariable("TANDEM_KEPT", "1");
            try
            {
                Assert.True(ClaudeApp.StartOrActivate(work));
                Assert.True(ClaudeApp.StartOrActivate(store.Find("Claude")));
            }
            finally
            {
                // The variables are cleared even if a launch throws, because every test shares
                // this process's environment.
                foreach (string name in session) Environment.SetEnvironmentVariable(name, null);
            }

            RunningClaude running = Claudes.WaitFor(work);
            Assert.Contains("--user-data-dir=" + work.Dir, Claudes.Read(running.Pid, "cmdline"));
            List<string> env = new List<string>(Claudes.Read(running.Pid, "environ"));
            Assert.Contains("TANDEM_KEPT=1", env);
            Assert.Contains("CLAUDE_CONFIG_DIR=" + Path.Combine(work.Dir, ".claude"), env);
            // Of the listed names only CLAUDE_CONFIG_DIR may remain, with the value checked just
            // above.
            Assert.DoesNotContain(env, e => Array.IndexOf(session, e.Split('=')[0]) >= 0 && !e.StartsWith("CLAUDE_CONFIG_DIR="));

            RunningClaude normal = Claudes.WaitFor(store.Find("Claude"));
            // The default profile "Claude" runs with no --user-data-dir and no CLAUDE or ANTHROPIC
            // variable, so the Desktop falls back on its own folders.
            Assert.DoesNotContain(Claudes.Read(normal.Pid, "cmdline"), a => a.StartsWith("--user-data-dir"));
            Assert.DoesNotContain(Claudes.Read(normal.Pid, "environ"), e => e.StartsWith("CLAUDE") || e.StartsWith("ANTHROPIC"));
        }

        [Fact]
        public void StopEndsTheClaudeAndWhatItStarted()
        {
            Claudes.InstallClassic("0.14.10");
            Store store = Store.Load();
            Profile work = store.Add("work");
            ClaudeApp.Start(work);
            RunningClaude running = Claudes.NewSession(work);
            Assert.Single(Claudes.Started(a => a.StartsWith(work.Dir)));

            string output;
            // The built Tandem.exe runs as a user would run it, and --stop must exit 0.
            Assert.Equal(0, Home.Tandem(out output, "--stop", "work"));
            Assert.False(Directory.Exists("/proc/" + running.Pid));
            Assert.Empty(Claudes.Started(a => a.StartsWith(work.Dir)));
            // Once the profile is stopped, nothing matches it, and a second Stop gives false.
            Assert.Null(ClaudeApp.Find(work, ClaudeApp.GetRunning()));
            Assert.False(ClaudeApp.Stop(work));
        }

        [Fact]
        public void FindTellsTheDefaultProfileFromAFolderOne()
        {
            Profile normal = new Profile { Name = "Claude" };
            // The trailing backslash and the case of this path differ from folder's Dir, yet they
            // must still match.
            Profile work = new Profile { Name = "work", Dir = @"C:\Users\u\.tandem\profiles\Work\" };
            RunningClaude other = new RunningClaude { Pid = 1, Dir = @"C:\Users\u\.tandem\profiles\home" };
            RunningClaude folder = new RunningClaude { Pid = 2, Dir = @"c:\users\u\.tandem\profiles\work" };
            // This Claude has no Dir, as one started without --user-data-dir would.
            RunningClaude plain = new RunningClaude { Pid = 3 };

            Assert.Same(folder, ClaudeApp.Find(work, new List<RunningClaude> { other, plain, folder }));
            // The default profile matches only the Claude without a folder, even when folder
            // Claudes come first in the list.
            Assert.Same(plain, ClaudeApp.Find(normal, new List<RunningClaude> { other, folder, plain }));
            Assert.Null(ClaudeApp.Find(work, new List<RunningClaude> { other, plain }));
        }

        [Fact]
        public void HelpersOfAClaudeAreNoClaudesOfTheirOwn()
        {
            string exe = Claudes.InstallClassic("0.14.10");
            Profile work = Store.Load().Add("work");
            using (System.Diagnostics.Process.Start(exe, "--type=gpu-process --user-data-dir=" + work.Dir)) { }
            ClaudeApp.Start(work);
            Claudes.WaitFor(work);

            Assert.Single(ClaudeApp.GetRunning());
        }

        [Fact]
        public void FindExePrefersTheStoreThenTheNewestClassicThenARunningOne()
        {
            // In the emptied HOME, with no Claude running, there is nothing to find.
            Assert.Throws<FileNotFoundException>(() => ClaudeApp.FindExe());

            // A Desktop that runs from elsewhere is found through the process list.
            string elsewhere = Claudes.Install(Path.Combine(Home.Path, "elsewhere", "AnthropicClaude", "app-0.1"));
            using (System.Diagnostics.Process.Start(elsewhere)) { }
            Profile normal = new Profile { Name = "Claude" };
            Claudes.WaitFor(normal);
            Assert.Equal("/" + elsewhere.Substring(1).Replace('/', '\\'), ClaudeApp.FindExe());
            // Killing this Claude and deleting its folder keeps it out of the lookups that follow.
            Claudes.EndAll();
            Directory.Delete(Path.Combine(Home.Path, "elsewhere"), true);

            Claudes.InstallClassic("0.9.3");
            string classic = Claudes.InstallClassic("0.14.10");
            // The newer install wins by version, not by text. Compared as strings, "0.9.3" would
            // sort after "0.14.10".
            Assert.Equal(classic, ClaudeApp.FindExe());
            Assert.Equal("0.14.10", ClaudeApp.VersionText());

            // A Store install wins over the classic one; another publisher's package is no Claude.
            // (Mono's registry keeps key names in lower case, so the version of a key reads as 0.0
            // here and the newest of several Store keys cannot be told.)
            string packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";
            // The two packages differ only in the publisher suffix of the folder name.
            foreach (string publisher in new[] { "other", ClaudeApp.PublisherId })
            {
                string root = Path.Combine(Home.Path, "WindowsApps", "Claude_1.10.0.0_x64__" + publisher);
                Claudes.Install(Path.Combine(root, "app"), "Claude.exe");
                using (RegistryKey pkg = Registry.CurrentUser.CreateSubKey(packages + Path.GetFileName(root)))
                    pkg.SetValue("PackageRootFolder", root);
            }
            // Clearing the private static cachedExe through reflection makes FindExe look again
            // instead of reusing an earlier answer.
            typeof(ClaudeApp).GetField("cachedExe", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(Path.Combine(Home.Path, "WindowsApps", "Claude_1.10.0.0_x64__" + ClaudeApp.PublisherId, @"app\Claude.exe"), ClaudeApp.FindExe());
        }
    }
}
