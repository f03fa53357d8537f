using Xunit;

namespace MELDETRA.Tests
{
    public class HostTests
    {
        [Fact]
        public void EmptyDocumentAndUnknownCommand()
        {
            string output = HostRun.Run("What\nfoo\nExit\n");
            Assert.Contains("0 object(s)", output);
            Assert.Contains("Unknown command: foo", output);
        }
    }
}
