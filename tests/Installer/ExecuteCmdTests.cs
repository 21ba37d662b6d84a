/*
 * Runs echo through ExecuteCmd.Sync and checks that the static result holds its output and
 * exception stays empty.
 */
using ExecuteCommand;
using Xunit;

namespace SyreTra.Tests.Installer
{
    public class ExecuteCmdTests
    {
        [Fact]
        public void SyncRunsAProgramAndCapturesItsOutput()
        {
            ExecuteCmd.Sync("echo", "hello installer");

            Assert.Equal("hello installer", ExecuteCmd.result.Trim());
            Assert.Equal(string.Empty, ExecuteCmd.exception);
        }
    }
}
