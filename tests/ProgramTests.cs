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
        public void ListPrintsEachProfileAndRefusesADamagedFile()
        {
            Claudes.InstallClassic("0.14.10");
            Profile work = Store.Load().Add("work");
            ClaudeApp.Start(work);
            RunningClaude running = Claudes.WaitFor(work);
            string output;
            Assert.Equal(0, Home.Tandem(out output, "--list"));
            Assert.Contains("Claude         not running", output);
            Assert.Contains("running (pid " + running.Pid + ", Code sessions: 0)", output);
            Assert.Contains(System.IO.Path.Combine(Store.ProfilesRoot, "work"), output);

            System.IO.File.WriteAllText(System.IO.Path.Combine(Store.Folder, "config.json"), "[1, 2]");
            Assert.Equal(1, Home.Tandem(out output, "--list"));
            Assert.StartsWith("Error: The settings file is damaged", output);
        }
    }
}
