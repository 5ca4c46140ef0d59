using System;
using System.Security.Cryptography;
using System.Text;
using Brinoto.Core.Errors;
using Brinoto.Core.Updates;
using Xunit;

namespace Brinoto.Tests.Core.Updates;

public class UpdateReleasePolicyTests
{
    private const string Hash = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

    private static readonly RSA Key = CreateKey();
    private static readonly RSAParameters PublicKey = Key.ExportParameters(false);
    private static readonly string Pin = UpdateReleasePolicy.Fingerprint(PublicKey);

    private static RSA CreateKey()
    {
        return new RSACryptoServiceProvider(2048);
    }

    private static string Manifest(string version, string fileName = null)
    {
        fileName = fileName ?? "Brinoto-" + version + ".zip";
        return "{\"version\":\"" + version + "\",\"releasedAt\":\"2026-12-01T00:00:00Z\",\"releaseNotes\":\"Fixes.\","
            + "\"url\":\"https://downloads.example/" + version + "/" + fileName + "\",\"fileName\":\"" + fileName + "\","
            + "\"size\":4096,\"sha256\":\"" + Hash + "\"}";
    }

    private static string Document(string manifest, RSA signer)
    {
        byte[] signed = Encoding.UTF8.GetBytes(manifest);
        string signature = signer == null
            ? string.Empty
            : Convert.ToBase64String(signer.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return "{\"manifest\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)) + "\",\"signature\":\"" + signature + "\"}";
    }

    private static UpdateEvaluation Evaluate(string document, string installed = "1.0.0.0")
    {
        Assert.True(ProductVersion.TryParse(installed, out ProductVersion current));
        return UpdateReleasePolicy.Evaluate(UpdateManifestParser.Parse(document), current, PublicKey, Pin);
    }

    [Theory]
    [InlineData("unsigned", ErrorCode.UpdateSignatureInvalid)]
    [InlineData("not json", ErrorCode.UpdateManifestRejected)]
    [InlineData("path in file name", ErrorCode.UpdateManifestRejected)]
    public void UntrustedOrUnusableManifestIsRefused(string fault, ErrorCode expected)
    {
        UpdateEvaluation evaluation = Evaluate(fault switch
        {
            "unsigned" => Document(Manifest("1.1.0"), null),
            "not json" => "<manifest/>",
            _ => Document(Manifest("1.1.0", "../Brinoto.Service.exe"), Key),
        });

        Assert.Equal(UpdateEvaluationKind.Refused, evaluation.Kind);
        Assert.Null(evaluation.Offer);
        Assert.Equal(expected, evaluation.Error.Code);
    }

    [Theory]
    [InlineData("1.0", "1.0.0.0", UpdateEvaluationKind.UpToDate)]
    [InlineData("1.0.10", "1.0.9.0", UpdateEvaluationKind.Available)]
    public void OnlyAStrictlyNewerVersionIsOffered(string offered, string installed, UpdateEvaluationKind expected)
    {
        UpdateEvaluation evaluation = Evaluate(Document(Manifest(offered), Key), installed);

        Assert.Equal(expected, evaluation.Kind);
        Assert.Equal(expected == UpdateEvaluationKind.Available, evaluation.Offer != null);
    }

    [Theory]
    [InlineData("1.0.0.0", true)]
    [InlineData("1", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("1.2-beta", false)]
    public void ProductVersionAcceptsTwoToFourNumbers(string text, bool expected)
    {
        Assert.Equal(expected, ProductVersion.TryParse(text, out ProductVersion version));
        Assert.Equal(expected ? text : null, version?.Text);
    }

    [Theory]
    [InlineData("https://downloads.example/1.1.0/Brinoto-1.1.0.zip", true)]
    [InlineData("http://downloads.example/1.1.0/Brinoto-1.1.0.zip", false)]
    [InlineData("https://downloads.example.evil.example/1.1.0/Brinoto-1.1.0.zip", false)]
    [InlineData("https://downloads.example/1.0.9/Brinoto-1.0.9.zip", false)]
    public void PackageAddressMustBeOnTheOriginAndNameTheVersion(string url, bool accepted)
    {
        Assert.True(ProductVersion.TryParse("1.1.0", out ProductVersion version));
        BrinotoError error = UpdateUrlPolicy.Validate(url, version);

        Assert.Equal(accepted, error == null);
        Assert.Equal(ErrorCode.UpdateSourceRefused, (error ?? UpdateUrlPolicy.RejectRedirect()).Code);
    }

    [Theory]
    [InlineData("engines/xray/xray.exe", true)]
    [InlineData("../Brinoto.exe", false)]
    [InlineData("/etc/evil", false)]
    [InlineData("C:\\Windows\\evil.dll", false)]
    [InlineData("engines/", false)]
    [InlineData("engines//xray.exe", false)]
    public void PackageEntryMustStayInsideTheDestination(string name, bool accepted)
    {
        Assert.Equal(accepted, PackageEntryPolicy.IsAcceptable(name, out string reason));
        Assert.Equal(accepted, reason.Length == 0);
    }
}
