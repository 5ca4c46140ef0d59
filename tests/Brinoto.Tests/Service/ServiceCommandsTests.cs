/*
 * Runs the built service executable with a help flag, no argument and an unknown option, then
 * checks the exit code and that the usage text, starting with the given line, goes to standard
 * error while standard output stays empty.
 */
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class ServiceCommandsTests
{
    [Theory]
    [InlineData("--help", 0, "Brinoto service host")]
    [InlineData("", 2, "Brinoto service host")]
    [InlineData("--bogus", 2, "Unknown option: --bogus")]
    public void TheServiceExecutablePrintsItsUsageAndAnswersWithItsExitCode(string argument, int exitCode, string firstLine)
    {
        var (exit, output, error) = BuiltProgram.Run("Brinoto.Service.exe", argument);

        Assert.Equal(exitCode, exit);
        // The usage goes to standard error, so standard output carries only command results.
        Assert.StartsWith(firstLine, error);
        Assert.Contains("Brinoto.Service.exe --install", error);
        Assert.Equal("", output);
    }
}
