/*
 * Builds one update scenario in a temporary root. It holds an install directory where every
 * required file contains "old", a zip of newer files at the package path UpdatePaths gives, a
 * manifest for that package signed with a key generated once per process, and the install plan
 * pointing at all of them. Validate runs PlanValidator with the scene's fixed clock, key and
 * fingerprint, and resolves only the service name "Brinoto", to Resolved, so a test changes Plan
 * or Resolved before validating. RecordingServices and FixedHealth replace service control and the
 * health check, recording calls and failing on request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Brinoto.Platform;
using Brinoto.Platform.ServiceControl;
using Brinoto.Platform.Updates;
using Brinoto.Updater;

namespace Brinoto.Tests.Updater;

/// <summary>
/// An installed 1.0.0, a downloaded 1.1.0 package, a manifest signed with a key made here and the
/// plan the service would write for it.
/// </summary>
public sealed class UpdateScene : IDisposable
{
    /// <summary>
    /// Static, so one key is generated per test process and shared by every scene and the
    /// coordinator tests; manifests signed here verify against PublicKey.
    /// </summary>
    public static readonly RSAParameters PrivateKey = MakeKey();
    /// <summary>
    /// Keeps only the modulus and exponent, leaving out the private parts.
    /// </summary>
    public static readonly RSAParameters PublicKey = Public(PrivateKey);
    public static readonly string Fingerprint = UpdateReleasePolicy.Fingerprint(PublicKey);

    public readonly string Root = Path.Combine(Path.GetTempPath(), "brinoto-updater-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A fixed clock: the plan's creation time and validation both use it, so age checks do not
    /// depend on the real time.
    /// </summary>
    public readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    public readonly ProductVersion Installed;
    public readonly string DataRoot;
    public readonly string Install;
    public readonly UpdateInstallPlan Plan;
    /// <summary>
    /// The directory the service name resolves to; tests redirect it to make the service appear to
    /// run from somewhere else.
    /// </summary>
    public string Resolved;

    public UpdateScene(string offered = "1.1.0")
    {
        ProductVersion.TryParse("1.0.0.0", out Installed);
        DataRoot = Path.Combine(Root, "data");
        Install = Path.Combine(Root, "app");
        // Starts equal to Install so that the unmodified plan validates.
        Resolved = Install;
        Directory.CreateDirectory(Install);
        foreach (string name in PlanValidator.RequiredFiles)
        {
            File.WriteAllText(Path.Combine(Install, name), "old");
        }

        string fileName = "brinoto-" + offered + ".zip";
        string package = UpdatePaths.PackagePath(DataRoot, offered, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(package));
        string content = Path.Combine(Root, "content");
        Directory.CreateDirectory(Path.Combine(content, "engines"));
        // Top-level executables plus one nested file, so applying the package also has to create a
        // subdirectory.
        foreach (string name in new[] { "Brinoto.exe", "Brinoto.Service.exe", "Brinoto.Updater.exe", "engines/readme.txt" })
        {
            File.WriteAllText(Path.Combine(content, name), "new");
        }
        // Zip entries are relative to the content directory, so extraction reproduces the same
        // layout.
        ZipFile.CreateFromDirectory(content, package);

        Plan = new UpdateInstallPlan
        {
            CreatedAt = UpdateOutcome.Now(Now),
            Version = offered,
            PackagePath = package,
            InstallDirectory = Install,
            DataRoot = DataRoot,
            ServiceName = "Brinoto",
            InterfacePath = Path.Combine(Install, "Brinoto.exe"),
            ManifestDocument = Manifest(offered, fileName, new FileInfo(package).Length, PackageIntegrity.Sha256(package)),
        };
    }

    public string OutcomePath => UpdatePaths.OutcomePath(DataRoot);

    public BrinotoError Validate(out ValidatedPlan validated)
    {
        // Only "Brinoto" resolves; any other service name gets null, which the unregistered case
        // relies on.
        return PlanValidator.Validate(Plan, DataRoot, Installed, Now, name => name == "Brinoto" ? Resolved : null,
            PublicKey, Fingerprint, out validated);
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Install, relative));

    /// <summary>A manifest document as the origin serves it, signed with the test key.</summary>
    public static string Manifest(string version, string fileName, long size, string sha256, bool tampered = false)
    {
        // Values are inserted without JSON escaping, so version and file name must contain no
        // quotes or backslashes.
        string fields = "{\"version\":\"" + version + "\",\"releasedAt\":\"2026-02-28T00:00:00Z\",\"releaseNotes\":\"Fixes\","
            + "\"url\":\"https://downloads.example/" + version + "/" + fileName + "\",\"fileName\":\"" + fileName + "\","
            + "\"size\":" + size + ",\"sha256\":\"" + sha256 + "\"}";
        byte[] content = Encoding.UTF8.GetBytes(fields);
        string signature;
        using (RSA rsa = RSA.Create())
        {
            rsa.ImportParameters(PrivateKey);
            // Signs the exact UTF-8 bytes of the fields with SHA-256 and PKCS#1 v1.5 padding.
            signature = Convert.ToBase64String(rsa.SignData(content, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        // Tampering changes the text after it was signed while keeping the old signature, so
        // verification must fail.
        if (tampered)
        {
            content = Encoding.UTF8.GetBytes(fields.Replace("Fixes", "Fixed"));
        }
        // The envelope carries the manifest bytes and the signature, both base64-encoded.
        return "{\"manifest\":\"" + Convert.ToBase64String(content) + "\",\"signature\":\"" + signature + "\"}";
    }

    private static RSAParameters MakeKey()
    {
        using (RSA rsa = new RSACryptoServiceProvider(2048))
        {
            // Passing true exports the private parts as well, which signing needs.
            return rsa.ExportParameters(true);
        }
    }

    private static RSAParameters Public(RSAParameters key)
    {
        return new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent };
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>A service control manager that records what it was asked and fails where told to.</summary>
public sealed class RecordingServices : IServiceControlManager
{
    /// <summary>
    /// Calls receives "query", "start" or "stop" in call order; tests compare them as one joined
    /// string.
    /// </summary>
    public readonly List<string> Calls = new List<string>();
    /// <summary>
    /// Starts Running, as if the installed service is up.
    /// </summary>
    public WindowsServiceState State = WindowsServiceState.Running;
    public bool FailStop;
    /// <summary>
    /// The number of starts to fail before one succeeds; with 1 only the first start throws.
    /// </summary>
    public int FailStarts;

    public WindowsServiceState QueryState(string serviceName)
    {
        Calls.Add("query");
        return State;
    }

    public void Start(string serviceName, TimeSpan timeout)
    {
        Calls.Add("start");
        // The check happens before the decrement takes effect, and State is left unchanged when
        // the start throws.
        if (FailStarts-- > 0)
        {
            throw new PlatformQueryException("The service did not start.");
        }
        State = WindowsServiceState.Running;
    }

    public void Stop(string serviceName, TimeSpan timeout)
    {
        Calls.Add("stop");
        if (FailStop)
        {
            throw new PlatformQueryException("The service did not stop.");
        }
        State = WindowsServiceState.Stopped;
    }
}

public sealed class FixedHealth : IServiceHealthCheck
{
    /// <summary>
    /// Every health check returns this value, whatever wait time it is given.
    /// </summary>
    public bool Answers = true;

    public bool IsHealthy(TimeSpan within, Action<string> report)
    {
        return Answers;
    }
}
