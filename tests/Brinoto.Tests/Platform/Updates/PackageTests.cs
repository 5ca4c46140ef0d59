using System;
using System.IO;
using System.IO.Compression;
using Brinoto.Core.Errors;
using Brinoto.Platform.Updates;
using Xunit;

namespace Brinoto.Tests.Platform.Updates;

public class PackageTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoto-package-" + Guid.NewGuid().ToString("N"));

    public PackageTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        // The constructor always creates the root, so it can be deleted without a check.
        Directory.Delete(_root, true);
    }

    private string Zip(params string[] names)
    {
        string path = Path.Combine(_root, "package.zip");
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                {
                    // Each entry's content differs by name, so every package has real bytes to
                    // hash.
                    writer.Write("content of " + name);
                }
            }
        }
        return path;
    }

    [Fact]
    public void IntegrityRefusesAWrongHashOrAMissingFile()
    {
        string package = Zip("Brinoto.Service.exe");
        long size = new FileInfo(package).Length;

        // The size is the real one, so only the all-zero 64-digit hash can cause the refusal.
        BrinotoError wrongHash = PackageIntegrity.Check(package, size, new string('0', 64));
        Assert.NotNull(wrongHash);
        Assert.Contains("hash", wrongHash.TechnicalDetail);
        // A correct size and hash do not save a file that is not there.
        Assert.Equal(ErrorCode.UpdatePackageRejected, PackageIntegrity.Check(package + ".missing", size, PackageIntegrity.Sha256(package)).Code);
    }

    [Fact]
    public void TheExtractorRefusesAZipSlipEntry()
    {
        // Resolved against staging, this entry lands in the root, beside staging.
        string package = Zip("Brinoto.Service.exe", "inner/../../escaped.txt");
        string staging = Path.Combine(_root, "staging");

        ExtractionResult result = PackageExtractor.Extract(package, staging);

        Assert.False(result.Succeeded);
        Assert.Equal(ErrorCode.UpdateExtractionFailed, result.Error.Code);
        // A refused package reports no extracted files, not even the valid entry.
        Assert.Empty(result.Files);
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }

    [Fact]
    public void AnOutcomeOfAnUnknownKindIsNoRecord()
    {
        string path = Path.Combine(_root, "last-update.json");
        // The schema and version are valid, so the unknown kind alone makes Load return null.
        File.WriteAllText(path, "{\"schema\":1,\"kind\":\"Done\",\"version\":\"1.2.3\"}");

        Assert.Null(UpdateOutcome.Load(path));
    }
}
