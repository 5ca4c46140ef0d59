using System;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinoto.Tests.Cli;

/// <summary>
/// The CLI writes to the process's console, which these tests redirect; other tests (the updater's
/// log among them) write there too, so these run when nothing else does.
/// </summary>
[CollectionDefinition(nameof(SnapshotNetworkCommandTests), DisableParallelization = true)]
public sealed class ConsoleCollection
{
}

[Collection(nameof(SnapshotNetworkCommandTests))]
public sealed class SnapshotNetworkCommandTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "brinoto-snapshot-" + Guid.NewGuid().ToString("N") + ".json");

    public void Dispose()
    {
        File.Delete(_path);
    }

    [Fact]
    public void SnapshotNetworkWritesARedactedCompactSnapshotOfThisMachine()
    {
        int exit = Run(out string output, out string error, "snapshot-network", "--redact", "--compact", "-o", _path);

        Assert.Equal(0, exit);
        Assert.Equal(string.Empty, output);
        Assert.Contains("Snapshot written to " + _path, error);
        byte[] written = File.ReadAllBytes(_path);
        Assert.Equal((byte)'{', written[0]);
        string json = Encoding.UTF8.GetString(written);
        Assert.DoesNotContain("\n", json);
        JObject snapshot = JObject.Parse(json);
        Assert.Equal(1, (int)snapshot["schemaVersion"]!);
        Assert.StartsWith("Brinoto.Cli ", (string)snapshot["toolVersion"]!);
        Assert.NotEmpty((JArray)snapshot["adapters"]!);
        foreach (JToken adapter in (JArray)snapshot["adapters"]!)
        {
            string? mac = (string?)adapter["physicalAddress"];
            Assert.True(mac == null || mac == "[address]", mac);
        }
        Assert.NotNull(snapshot["time"]);
        Assert.Null(snapshot["time"]!["referenceUtc"]!.ToObject<DateTime?>());
    }

    [Theory]
    [InlineData(2)]
    [InlineData(2, "snapshot-network", "--output")]
    [InlineData(2, "snapshot-network", "--bogus")]
    [InlineData(2, "snapshot-now")]
    [InlineData(0, "--help")]
    public void UsageMistakesExitWithTwoAndHelpWithZero(int expected, params string[] args)
    {
        Assert.Equal(expected, Run(out string output, out _, args));
        Assert.Equal(string.Empty, output);
    }

    private static int Run(out string output, out string error, params string[] args)
    {
        MethodInfo main = Type.GetType("Brinoto.Cli.Program, Brinoto.Cli", true)!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        TextWriter originalOut = Console.Out;
        TextWriter originalError = Console.Error;
        var outWriter = new StringWriter();
        var errorWriter = new StringWriter();
        Console.SetOut(outWriter);
        Console.SetError(errorWriter);
        try
        {
            return (int)main.Invoke(null, new object[] { args })!;
        }
        finally
        {
            Console.SetOut(originalOut);
            Console.SetError(originalError);
            output = outWriter.ToString();
            error = errorWriter.ToString();
        }
    }
}
