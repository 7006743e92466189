using System;
using Xunit;

namespace Tandem.Tests
{
    public class ProgramTests : IDisposable
    {
        public ProgramTests() { Home.Clear(); }

        public void Dispose() { Claudes.EndAll(); }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            string output;
            Assert.Equal(0, Home.Tandem(out output, "--help"));
            Assert.Contains("Tandem.exe --launch NAME", output);
        }

        [Fact]
        public void LaunchPaintsTheBorderOfAColouredProfile()
        {
            Claudes.InstallClassic("0.14.10");
            Store store = Store.Load();
            store.Add("work").Color = "#2F7DEB";
            store.Save();

            string output;
            Assert.Equal(0, Home.Tandem(out output, "--launch", "work"));
            int[] at = X.Geometry(Claudes.WindowOf(Claudes.WaitFor(store.Find("work")).Pid));
            Assert.True(at[4] > 0);
            // The colour written as "#2F7DEB" in the settings is compared as the number 0x2F7DEB.
            Assert.Equal(0x2F7DEB, X.Pixel(at[0], at[1] + at[3] / 2));
        }

        [Fact]
        public void ListPrintsEachProfileAndRefusesADamagedFile()
        {
            Claudes.InstallClassic("0.14.10");
            Profile work = Store.Load().Add("work");
            ClaudeApp.Start(work);
            RunningClaude running = Claudes.NewSession(work);
            string output;
            Assert.Equal(0, Home.Tandem(out output, "--list"));
            Assert.Contains("Claude         not running", output);
            // The session started through NewSession must be counted beside the Claude's pid.
            Assert.Contains("running (pid " + running.Pid + ", Code sessions: 1)", output);
            Assert.Contains(System.IO.Path.Combine(Store.ProfilesRoot, "work"), output);

            // A JSON array instead of an object makes --list exit 1 with an error.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Store.Folder, "config.json"), "[1, 2]");
            Assert.Equal(1, Home.Tandem(out output, "--list"));
            Assert.StartsWith("Error: The settings file is damaged", output);
        }
    }
}
