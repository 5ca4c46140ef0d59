using System;
using System.IO;
using System.IO.Compression;
using System.Text;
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
                    writer.Write("content of " + name);
                }
            }
        }
        return path;
    }

    [Fact]
    public void AVerifiedPackageExpandsIntoTheStagingDirectory()
    {
        string package = Zip("Brinoto.Service.exe", "engines/xray/26.3.27/xray.exe");
        BrinotoError integrity = PackageIntegrity.Check(package, new FileInfo(package).Length, PackageIntegrity.Sha256(package).ToUpperInvariant());
        Assert.Null(integrity);

        string staging = Path.Combine(_root, "staging");
        ExtractionResult result = PackageExtractor.Extract(package, staging);
        Assert.True(result.Succeeded);
        Assert.Equal(2, result.Files.Count);
        Assert.Equal("content of engines/xray/26.3.27/xray.exe",
            File.ReadAllText(Path.Combine(staging, "engines", "xray", "26.3.27", "xray.exe"), Encoding.UTF8));
    }

    [Fact]
    public void IntegrityRefusesAWrongHashOrSize()
    {
        string package = Zip("Brinoto.Service.exe");
        long size = new FileInfo(package).Length;

        BrinotoError wrongHash = PackageIntegrity.Check(package, size, new string('0', 64));
        Assert.NotNull(wrongHash);
        Assert.Contains("hash", wrongHash.TechnicalDetail);

        Assert.Equal(ErrorCode.UpdateSizeMismatch, PackageIntegrity.Check(package, size + 1, PackageIntegrity.Sha256(package)).Code);
        Assert.Equal(ErrorCode.UpdatePackageRejected, PackageIntegrity.Check(package + ".missing", size, PackageIntegrity.Sha256(package)).Code);
    }

    [Theory]
    [InlineData("../escaped.txt")]
    [InlineData("inner/../../escaped.txt")]
    public void TheExtractorRefusesAZipSlipEntry(string evil)
    {
        string package = Zip("Brinoto.Service.exe", evil);
        string staging = Path.Combine(_root, "staging");

        ExtractionResult result = PackageExtractor.Extract(package, staging);

        Assert.False(result.Succeeded);
        Assert.Equal(ErrorCode.UpdateExtractionFailed, result.Error.Code);
        Assert.Empty(result.Files);
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }

    [Fact]
    public void TheOutcomeTheUpdaterWritesIsTheOneTheServiceReads()
    {
        string path = Path.Combine(_root, "last-update.json");
        new UpdateOutcome(UpdateOutcomeKind.RolledBack, "1.2.3", 7, UpdateOutcome.Now(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc))).TrySave(path);

        UpdateOutcome loaded = UpdateOutcome.Load(path);

        Assert.Equal(UpdateOutcomeKind.RolledBack, loaded.Kind);
        Assert.Equal("1.2.3", loaded.Version);
        Assert.Equal(7, loaded.ErrorCode);
        Assert.Equal("2026-01-02T03:04:05Z", loaded.FinishedAt);

        // An unknown kind is no record rather than a guess.
        File.WriteAllText(path, "{\"schema\":1,\"kind\":\"Done\",\"version\":\"1.2.3\"}");
        Assert.Null(UpdateOutcome.Load(path));
    }
}
