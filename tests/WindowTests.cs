using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Tandem.Tests
{
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so each test gets its own freshly loaded store.
        /// </summary>
        readonly Store store;

        public WindowTests()
        {
            Home.Clear();
            Claudes.InstallClassic("0.14.10");
            store = Store.Load();
        }

        public void Dispose() { Claudes.EndAll(); }

        // Starts the profiles' Claudes and returns their windows.
        List<IntPtr> Open(params string[] names)
        {
            List<IntPtr> windows = new List<IntPtr>();
            foreach (string name in names)
            {
                // An existing profile, such as the default Claude, is reused; otherwise the name
                // is added as a new profile.
                Profile p = store.Find(name) ?? store.Add(name);
                ClaudeApp.Start(p);
                windows.Add(Claudes.WindowOf(Claudes.WaitFor(p).Pid));
            }
            return windows;
        }

        [Fact]
        public void SideBySideSharesTheWorkAreaAmongTheOpenWindows()
        {
            Rectangle area = new Rectangle(10, 20, 900, 600);
            List<IntPtr> windows = Open("work");
            // With only one Claude open there is nothing to set side by side, so SideBySide
            // throws.
            Assert.Throws<InvalidOperationException>(() => ClaudeApp.SideBySide(store.Profiles, area));

            windows.AddRange(Open("home", "Claude"));
            // Three windows share the 900-pixel width, 900 / 3 = 300 each, at x = 10, 310 and 610.
            // Each is the full 600 high from y = 20.
            Assert.Equal(3, ClaudeApp.SideBySide(store.Profiles, area));
            // In the order of the profiles: Claude, work, home
            Assert.Equal(new[] { 10, 20, 300, 600, 0 }, X.Geometry(windows[2]));
            Assert.Equal(new[] { 310, 20, 300, 600, 0 }, X.Geometry(windows[0]));
            Assert.Equal(new[] { 610, 20, 300, 600, 0 }, X.Geometry(windows[1]));
        }

        [Fact]
        public void BringToFrontRaisesTheWindowAndStartsNoOther()
        {
            List<IntPtr> windows = Open("work", "home");
            X.Click(windows[1], 5, 5);
            Assert.Equal(windows[1], X.Above(windows[0], windows[1]));

            // work already runs, so StartOrActivate gives false, raises work's window and starts
            // no second Claude.
            Assert.False(ClaudeApp.StartOrActivate(store.Find("work")));
            Assert.Equal(windows[0], X.Above(windows[0], windows[1]));
            Assert.Equal(2, ClaudeApp.GetRunning().Count);
        }

        [Fact]
        public void NoColourTakesTheBorderAway()
        {
            Profile work = store.Add("work");
            work.Color = "#E0559A";
            IntPtr window = Open("work")[0];
            // PaintAccent gives true once the border has been painted in the profile's colour.
            Assert.True(ClaudeApp.PaintAccent(work, Claudes.WaitFor(work)));
            int[] at = X.Geometry(window);
            Assert.Equal(0xE0559A, X.Pixel(at[0], at[1] + at[3] / 2));

            // With the colour cleared, PaintAccent must remove the border, leaving no border
            // width.
            work.Color = null;
            ClaudeApp.PaintAccent(work, Claudes.WaitFor(work));
            Assert.Equal(0, X.Geometry(window)[4]);
        }

        [Fact]
        public void TheTerminalHasTheProfilesConfigFolderAndNoSessionVariables()
        {
            Profile work = store.Add("work");
            // CLAUDECODE is set in this process so the test can see that the terminals do not
            // inherit it.
            Environment.SetEnvironmentVariable("CLAUDECODE", "1");
            try
            {
                ClaudeApp.OpenTerminal(work);
                ClaudeApp.OpenTerminal(store.Find("Claude"));
            }
            finally { Environment.SetEnvironmentVariable("CLAUDECODE", null); }

            List<string> env = Terminal("Claude Code - work", "environ");
            // The folder profile's terminal gets its ConfigDir; the default profile's terminal
            // gets no CLAUDE variable at all.
            Assert.Contains("CLAUDE_CONFIG_DIR=" + work.ConfigDir, env);
            Assert.DoesNotContain("CLAUDECODE=1", env);
            Assert.DoesNotContain(Terminal("Claude Code - Claude", "environ"), e => e.StartsWith("CLAUDE"));
        }

        // What /proc tells of the terminal with that title
        static List<string> Terminal(string title, string what)
        {
            // List.Find gives 0 when no process has the title as an argument, and Until treats
            // that 0 as not found yet, so it keeps polling.
            int pid = Claudes.Until(() => Claudes.Started(a => a == title).Find(found => found > 0), "terminal " + title);
            // It opens in the home folder, where .tandem is.
            Assert.True(Directory.Exists("/proc/" + pid + "/cwd/.tandem"));
            return new List<string>(Claudes.Read(pid, what));
        }
    }
}
