using System;
using System.IO;
using Brinoto.Platform.Secrets;
using Xunit;

namespace Brinoto.Tests.Platform.Secrets;

public class FileEntropySourceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoto-entropy-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void EntropyIsCreatedOnceAndReadBackByEveryLaterSource()
    {
        string path = Path.Combine(_root, "store.key");
        byte[] first = new FileEntropySource(path).GetEntropy();

        Assert.Equal(32, first.Length);
        Assert.Equal(first, new FileEntropySource(path).GetEntropy());
        Assert.Equal(new[] { "store.key" }, Array.ConvertAll(Directory.GetFiles(_root), Path.GetFileName));
    }
}
