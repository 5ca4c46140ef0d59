using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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
        // Brinoto.Service.exe is copied beside the test assembly, which references its project.
        string folder = Path.GetDirectoryName(new Uri(typeof(ServiceCommandsTests).Assembly.CodeBase).LocalPath)!;
        string exe = Path.Combine(folder, "Brinoto.Service.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, ((mono ? "\"" + exe + "\" " : "") + argument).Trim())
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill();
            Assert.Fail("Brinoto.Service.exe " + argument + " did not exit within 30 s.");
        }
        process.WaitForExit();

        Assert.Equal(exitCode, process.ExitCode);
        // The usage goes to standard error, so standard output carries only command results.
        Assert.StartsWith(firstLine, error.Result);
        Assert.Contains("Brinoto.Service.exe --install", error.Result);
        Assert.Equal("", output.Result);
    }
}
