using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Brinoto.Core.Errors;
using Brinoto.Platform.Subscriptions;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

/// <summary>The HTTPS fetcher's own rules, against a proxy on 127.0.0.1 that answers as the feed.</summary>
public sealed class SubscriptionFetcherTests : IDisposable
{
    // A throwaway self-signed certificate for the test proxy (password "t"); nothing else trusts it.
    private const string Pfx = ""
        + "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMw"
        + "DgQIBvx5sCgptG4CAggAgIIDaAIPi1KQ4zJmp67ixQLGy6PG9wCTqF2/fI9rJDWDwd9lbLeNZtI45Pt+dhDDy6GXOioIQTuda0pvQI8SYE/Q8mmedLpbbcDK"
        + "fA+h/EfZ7iG77w0J6QQl7fyJQ+tmG+MUDNbSNfm6wEWU7jXC2lK7dWM2bCsids103EZMKQHJfRapXxARWnDpsMvcIpCrwQrtpjukTu+qmKHA8VytK9LrYXJs"
        + "XQp3dz2czseMXrhDmqKWLHEHwpmC0CjRVzSo8ldL0KFBm/A8uPwSj3xMKi9z66pZ3SNSqRbCAeaawzUEI53JxhoPgNR4DeR9Ot7tVL+sK66a+hB7c3CZ+xml"
        + "qYNnf+dNF2IAhUDwpNkGkTqlc/ptIBvUS1YOjSssTn00MW2IBHpO0U2GQGdp3EHKTvczfD9Nb9KI2AC9rxdbziii2iZMzPF7TZBTG2RE14JGygQvmePRxFLc"
        + "iMApunPVYK9bJXNpN8S/wtmqgVfCeOCkogbCX/4NR/XUFgm6diL0b44yLTyIq6kIPltSNMZzOpVYVLoBQo+XC5xd32ZxfKV3/ZlROP5oTITLLVEnTsZoFl6D"
        + "26+FuAwRn6tW31NXRRPu6DyrkSy0SMyMYohaJkKXSaHtXobH4rPPIvxZeGPAXj/aTSrSaQKJXZN+9QsOy5Vjf2h2i2SmBDNYmPr/3XISKMmFqIxXfzFBLRGT"
        + "60IoiICLoKAH4Gt7EGNDlCc9ThKcqzdXiTyLml+q9vVkhIRAkzi9ZP5rkkIffE463OmHJQ2uUmwy9wDQRMywsc54Qtwuow+43CpSP14TZ2Gmq7BaR9MPdiMW"
        + "dofiu5CObsypr9w7OZMgwlNUBW+z2jzCfyVDmf118TzVvXxcN7cesJHE47k0Xd+kTFhpYfAUp2pbRf2dXNKaVC4dYUx/ymtHJxiZKflPSdSBwXUDDn2OofMM"
        + "MDibc4B+JDmaGTrcdE6C/wZ+nioHEIMbeA6z9HTADG8L9Q1ckgj6ntQa85EC76OCPV8bqEZQuq9Imj4tqP8o3AYlnWBGlMG83Sd0xajzM4SPc9tUf5Ts/2u/"
        + "bU7qGNbrIT838r2D4oVPdkwXaM1PbJBAB+8VDR2jpMfnmYObEBZoweCyUDS6VP3O3lexfySkIN3XreswwTDzzzI/Epcch07O+nCgrZLhEWRRMIIFQQYJKoZI"
        + "hvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECLyW0jkNCpB7AgIIAASCBMg4xnE0UGbY0oiwmtwG"
        + "q32zutFeH+elPaCiN8RZ/3A16WidHJ7eO4kBVXQpjM3ytdlH8/dxmgDg8koyRbnPg2P6+Dm7bl5qC7ZKyvf8Ltux3MMV548GPSZLVlptif3q7gvX5NcNCNWL"
        + "35Ry8fzMVOgeA0DDn7TrfMtcxY7lBK/luYoODfHXbFaM+bVhrDLhqgW3gCSTptbxi1JGKSNvfha4pdnS8/phmfE0CyRgr91CNuez3Zm1fJ5JWR1mrYZX3cKq"
        + "QGRFHOiTwkNClZDJl5OFPaH5HtbKYFmvfVO/2O678WvYsOa1BThRIqNaMFGaWAYCPqwSMPETtfOEF5bkUL9PdALXnejotsanC3JSdA2pkJAdnCfNtNDpOaXV"
        + "DCXGTBQcWvbE65RZtkjgSMCSzQeajFiFrfKz0p+szzRc59+WyE/99ZIUPqpunIwVPn621vSexNJqT3X4GZWqZYwwmndcrbqkGQ4oybWmXs9OOcNKJosqTIGr"
        + "Tq1BCgds34HKNL6NfP9NqgjSMHmxwwOilA+JdcSGEhlx5wtQDZdDmv2CjPashoiUm+UbDUApEr94cBbxoyOA08HWQ0fxR/w25xIcCHLhVt3iwWGtl2SXV4x/"
        + "Zdi8TG0NdDWzYEqz5iPMpJXiPygT5WGVSgjhy58kOwDZKS+kjiWqMIjQPgxQsaZm/82zUy2hFNyq6RmasfazBInAV0/eAIwUxgtJ8Laow3jPzqBOvyRt1wkD"
        + "9TbWFCe7VKg6R9RVZIMFJjUVsqJcuo5jP/OwBYJRGkPRRwjMPW/Ij4k/RV7UyW9jC/B7sZbZzRcMoWtUr/tOb6awruB7ypOX/C1s4z5QYDaFEbU241VpKpy8"
        + "80tOHbMBMF6vA7VeBmCLiuD1du9lG0FlFD93npDsp7AgfwsxzP4euADRe0HEYKMJllEyBdK5w0PkPZCmVS7ym6/vznkabc40RIMMgiy41wrpOKBjtfcqEfIA"
        + "6RSSrDUdXQ93DxpAsYT/gtXJdxOEQ2EmwLaZF3oVNvVFN9GvF8AYCfrrfdxMKLUj/ZU3u0Tn6PC3XqfCRHCAJ/T3zX/2gYngHIktetomX9AxgGndH7gs2ODr"
        + "Oic5vXoBmP9BLU6fFq7iSEQ10YKwjb0v6lDw4+UnD7dVgwmJqRhVYxbQNxOw6OKlH1desmrkASlSrUdklPqKIpN5jcaz0n+xNCLt5R/x64qN9bQY006bKiMD"
        + "8OAgJw30QA3+trF1iHjpEnynNgHpBp+VMMVOFJVnwGrmVxGioqWxg+bJNniWAG8yfbUEudAbvSiXgwsjGev38X1lBLhE2mCscjW7d6nS4Ep4YZ98lUkhPrMa"
        + "LzBisNIWEHA/0Ftpm7pmxEUU4C2oFD/AAPqBxQsr9ZqxicOZ2cVNTAjycVaMxvCFz4vWq0aF0DmZNn6sVaifA60KxX4iAbjtPFgngQvNpjMgz0l2eriR0q2+"
        + "lYMN1dXy/4L9ATCFT09+PiDqss2AfmYR5LBJBb7mrwFzVMMNFHk38TyoNCmLqbbrafPud3YbQlX6WRex4Q3hJh05Hki7fm2UXAnSCl2jrnX21V8D4QcLrDDs"
        + "8ELA0uoQxo9kUU8ekK1nTRNSkxBjeTwMbmhoal7u3JcPIT+jA+G7oS0xJTAjBgkqhkiG9w0BCRUxFgQULYSPQcCUfzrfaZlmFAToaC6un18wMTAhMAkGBSsO"
        + "AwIaBQAEFO4Wko8fuZzJqE2pdP35fEiTWloPBAibqWkKNWV3CQICCAA=";

    private readonly X509Certificate2 _certificate = new X509Certificate2(Convert.FromBase64String(Pfx), "t");
    private readonly RemoteCertificateValidationCallback? _previous = ServicePointManager.ServerCertificateValidationCallback;
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<string> _requests = new List<string>();
    private Func<string, string> _answer = path => Response("404 Not Found", "");
    private readonly HttpSubscriptionFetcher _fetcher;

    public SubscriptionFetcherTests()
    {
        ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) =>
            errors == SslPolicyErrors.None || (c != null && c.GetCertHashString() == _certificate.Thumbprint);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        _fetcher = new HttpSubscriptionFetcher(TimeSpan.FromSeconds(10), null,
            new WebProxy("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port));
    }

    public void Dispose()
    {
        _listener.Stop();
        ServicePointManager.ServerCertificateValidationCallback = _previous;
    }

    private const string Feed = "https://198.51.99.7/sub";

    private static string Response(string status, string body, string extra = "") =>
        "HTTP/1.1 " + status + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" + extra + "Connection: close\r\n\r\n" + body;

    [Fact]
    public void FeedIsFetchedThroughRelativeRedirectsWithItsUsage()
    {
        _answer = path => path == "/sub"
            ? Response("302 Found", "", "Location: /moved\r\n")
            : Response("200 OK", "body-text", "subscription-userinfo: upload=1; total=9\r\n");
        SubscriptionFetchResult result = _fetcher.Fetch(Feed);
        Assert.True(result.Succeeded, result.Error?.TechnicalDetail);
        Assert.Equal(("body-text", "upload=1; total=9"), (result.Body, result.UserInfo));
        Assert.Equal(new[] { "/sub", "/moved" }, _requests);
    }

    [Theory]
    [InlineData("http://198.51.99.7/plain", ErrorCode.SubscriptionNotHttps)]
    [InlineData("https://10.0.0.8/inside", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("https://localhost/inside", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("/sub", ErrorCode.SubscriptionTooManyRedirects)]
    public void EveryRedirectHopIsVettedAndTheChainIsBounded(string location, ErrorCode expected)
    {
        _answer = path => Response("301 Moved Permanently", "", "Location: " + location + "\r\n");
        Assert.Equal(expected, _fetcher.Fetch(Feed).Error.Code);
        // The refused hop is never requested; a loop is followed five times and then dropped.
        Assert.Equal(expected == ErrorCode.SubscriptionTooManyRedirects ? HttpSubscriptionFetcher.MaximumRedirects + 1 : 1, _requests.Count);
    }

    [Fact]
    public void BodyAndHeaderSizesAndStatusesAreBounded()
    {
        string full = new string('a', HttpSubscriptionFetcher.MaximumResponseBytes);
        _answer = path => Response("200 OK", path == "/full" ? full : full + "a", "subscription-userinfo: " + new string('u', 513) + "\r\n");
        SubscriptionFetchResult exact = _fetcher.Fetch("https://198.51.99.7/full");
        Assert.Equal(full.Length, exact.Body.Length);
        Assert.Null(exact.UserInfo);
        Assert.Equal(ErrorCode.SubscriptionTooLarge, _fetcher.Fetch(Feed).Error.Code);

        _answer = path => Response("403 Forbidden", "no");
        BrinotoError refused = _fetcher.Fetch(Feed).Error;
        Assert.Equal((ErrorCode.SubscriptionHttpStatus, "403"), (refused.Code, refused.Arguments["status"]));
        // A private literal is refused before anything is sent.
        _requests.Clear();
        Assert.Equal(ErrorCode.SubscriptionUnsafeDestination, _fetcher.Fetch("https://[::1]/sub").Error.Code);
        Assert.Empty(_requests);
    }

    /// <summary>Accepts CONNECT, then speaks TLS as the feed, one request a connection.</summary>
    private void Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    ReadHead(stream);
                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    stream.Write(established, 0, established.Length);
                    using (var tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        string path = ReadHead(tls).Split(' ')[1];
                        lock (_requests) _requests.Add(path);
                        byte[] reply = Encoding.UTF8.GetBytes(_answer(path));
                        tls.Write(reply, 0, reply.Length);
                        tls.Flush();
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("closed");
            head.Append((char)b);
        }
        return head.ToString();
    }
}
