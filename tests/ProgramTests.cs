using Xunit;

namespace Tandem.Tests
{
    public class ProgramTests
    {
        public ProgramTests() { Home.Clear(); }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            string output;
            Assert.Equal(0, Home.Tandem(out output, "--help"));
            Assert.Contains("Tandem.exe --launch NAME", output);
        }
    }
}
