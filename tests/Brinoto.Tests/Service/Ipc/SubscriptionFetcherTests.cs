/*
 * Exercises HttpSubscriptionFetcher against a fake feed on a loopback listener that the fetcher
 * uses as its HTTP proxy, so every https address, whatever its host, tunnels into this test. The
 * Serve thread answers each CONNECT, then speaks TLS with the embedded certificate and replies
 * with whatever the current _answer delegate builds for the requested path, recording each path in
 * _requests. The constructor swaps the process-wide certificate validation callback and starts the
 * listener, and Dispose stops the listener and restores the previous callback. xUnit makes a new
 * instance for every test, so each test gets its own listener, thread and request log.
 */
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
        + "MIIFuQIBAzCCBYMGCSqGSIb3DQEHAaCCBXQEggVwMIIFbDCCAmsGCSqGSIb3DQEHAaCCAlwEggJYMIICVDCCAlAGCyqGSIb3DQEMCgEDoIICGDCCAhQGCiqG"
        + "SIb3DQEJFgGgggIEBIICADCCAfwwggFloAMCAQICFGwVb98vtBuiTxBlrLg+U25PIQV6MA0GCSqGSIb3DQEBCwUAMA8xDTALBgNVBAMMBGZlZWQwIBcNMjYx"
        + "MjE0MDYxMTQ3WhgPMjEyNjExMjAwNjExNDdaMA8xDTALBgNVBAMMBGZlZWQwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAL2cufQFf/gO84cozNwjYtJw"
        + "JcP/4sSxO19XQWa1tuZ/1n/EFBycOhUx6KQbuRJYg8ZBVeA0e996zcXZQ7qwQ07TLi3WSpix2QDfHYgUZJlW+dBzJ2AoP0MO8xJlpK3A9LPnN+MQHsfdL0mh"
        + "uemhJmybW/JpgDlgur9h9os/taH5AgMBAAGjUzBRMB0GA1UdDgQWBBS5s5E5zuWpG5qtEEuJM9kHiaefTzAfBgNVHSMEGDAWgBS5s5E5zuWpG5qtEEuJM9kH"
        + "iaefTzAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAIdlAXpS4sIAODGrz+t7TYpMWtqVXGV408voB0NrHE/L4zdv1bpvYJj+EsuWGmBHMlUb"
        + "ZJ7shQe2sThZ1INyClKVR1T08Oa4Xc3sFD6d26FV+FsVTgMdPNv+pJ6quhEo7xWPpbbgRJrpcj6P6/9ZFwklCy8So00QLuhytJWI1fRXMSUwIwYJKoZIhvcN"
        + "AQkVMRYEFPNbgIq9XpidlOE9uQGdHdqpBqueMIIC+QYJKoZIhvcNAQcBoIIC6gSCAuYwggLiMIIC3gYLKoZIhvcNAQwKAQKgggKmMIICojAcBgoqhkiG9w0B"
        + "DAEDMA4ECKUCvV5E0UazAgIIAASCAoDTyDAHPtlgRavmBgcZ8G/+HhTx19RVquimtteVtoqiQ4v0uf2ryWtpqQ021s0sdL/vMxAqNP7A8B3NTciMv+lvxRhy"
        + "Q/VKBFI+MPBIjsp1K8Y1G3IkgKpUbW6vgAjmtIFLfOw0K6341sODb8fE2BFiwH0wVAFjFk/isy2AiOfxCytXY5UdBza7sPwAm8y8GD1vJdtUM1q4XW5H6+cz"
        + "/G1E31ofT7I0y4msdgZ/Zd1TNW6J6Th/ENQtFtBzk04BpI8LVuh35OSB8zOnJSHYOTDm4ocGL9BfggdjXX8oOkVbZT3BKCMfNo1rNYA7m+MIGAd25S+SFXhA"
        + "Lkj5WWGxTvutVrelNbeRkiRWwO/yQt8S1sZW0+hWYHcItGVpFEF/gqec6i9xKeaQA3gu0z8ibwut8BPiCg6SGHPC8vzNoyBd5fl0Erto7bvVs5qi8OqBvH9j"
        + "OpIib625MRNnNOUttke8UNrFZ8opXTL1ZtceaA72DsClFFuVJf3HUvWgtfFIqcj0b02Cp6AlKwuGd3raGHeDF4XTx8IHzECyKSlkRlIdJRyWuTiYLOscfipF"
        + "Pd3krWJlUjYl16UgGt/i+JXcfbp1EY5iit7QNLKw5IJ7xVAf/HxIq2QKuohz8jislKPBVQIpDQvRAzO6HD7NI6BFIYsyBUXm5zYZbwSkA2IKbCyGcvxs933G"
        + "Uows8/QkPmBZs5lQ9Bh7PWDUHzzct4dJ8IH3XO3YckP3eANjUhV2FVUaXWwZobwT84hl9kIxL6MxNcVWOO84WxocjOZK0DdMkbV+dJrctTtOUE2wBr31BgWZ"
        + "oZpXMNBw4n3VxE26KHCtLTtjVMqmToc99OsJxlPugTzpMSUwIwYJKoZIhvcNAQkVMRYEFPNbgIq9XpidlOE9uQGdHdqpBqueMC0wITAJBgUrDgMCGgUABBRe"
        + "hxDQQyIF+F3X7b+SnhCpv5j+gQQIrs6fpFCDSAc=";

    /// <summary>
    /// Used both to serve TLS and, through its Thumbprint, to recognise the served certificate in
    /// the validation callback.
    /// </summary>
    private readonly X509Certificate2 _certificate = new X509Certificate2(Convert.FromBase64String(Pfx), "t");
    /// <summary>
    /// Captured before the constructor replaces the callback so that Dispose can put it back; the
    /// callback is static and applies to every request in the process.
    /// </summary>
    private readonly RemoteCertificateValidationCallback? _previous = ServicePointManager.ServerCertificateValidationCallback;
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint when the
    /// proxy is built.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Written by the server thread under a lock and checked by the tests.
    /// </summary>
    private readonly List<string> _requests = new List<string>();
    /// <summary>
    /// The default reply for tests that set no answer of their own: a 404 with an empty body.
    /// </summary>
    private Func<string, string> _answer = path => Response("404 Not Found", "");
    private readonly HttpSubscriptionFetcher _fetcher;

    public SubscriptionFetcherTests()
    {
        // Accepts a chain that validates normally, or the self-signed test certificate matched by
        // comparing its hash string with the loaded certificate's thumbprint; anything else fails.
        ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) =>
            errors == SslPolicyErrors.None || (c != null && c.GetCertHashString() == _certificate.Thumbprint);
        _listener.Start();
        // A background thread does not keep the test process alive after the listener stops.
        new Thread(Serve) { IsBackground = true }.Start();
        // The WebProxy points at the listener, so the fetcher sends CONNECT here instead of
        // connecting to the feed host.
        _fetcher = new HttpSubscriptionFetcher(
            new WebProxy("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port));
    }

    public void Dispose()
    {
        // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the Serve
        // loop.
        _listener.Stop();
        ServicePointManager.ServerCertificateValidationCallback = _previous;
    }

    private const string Feed = "https://198.51.99.7/sub";

    /// <summary>
    /// Builds a raw HTTP/1.1 response. Content-Length is the UTF-8 byte count of the body, and
    /// extra must already end in CRLF. Connection: close matches the server's one request per
    /// connection.
    /// </summary>
    private static string Response(string status, string body, string extra = "") =>
        "HTTP/1.1 " + status + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n" + extra + "Connection: close\r\n\r\n" + body;

    [Fact]
    public void FeedIsFetchedThroughRelativeRedirectsWithItsUsage()
    {
        // The first request gets a 302 with a relative Location, which the fetcher has to resolve
        // against the feed address before it asks for /moved.
        _answer = path => path == "/sub"
            ? Response("302 Found", "", "Location: /moved\r\n")
            : Response("200 OK", "body-text", "subscription-userinfo: upload=1; total=9\r\n");
        SubscriptionFetchResult result = _fetcher.Fetch(Feed);
        Assert.True(result.Succeeded, result.Error?.TechnicalDetail);
        Assert.Equal(("body-text", "upload=1; total=9"), (result.Body, result.UserInfo));
        // Both hops reached the server in order, and the usage header from the final response came
        // back as UserInfo.
        Assert.Equal(new[] { "/sub", "/moved" }, _requests);
    }

    [Theory]
    [InlineData("http://198.51.99.7/plain", ErrorCode.SubscriptionNotHttps)]
    [InlineData("https://10.0.0.8/inside", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("https://localhost/inside", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("/sub", ErrorCode.SubscriptionTooManyRedirects)]
    public void EveryRedirectHopIsVettedAndTheChainIsBounded(string location, ErrorCode expected)
    {
        // Every path answers with the same redirect, so the one location under test is the hop the
        // fetcher must vet; "/sub" points back at the feed and so loops.
        _answer = path => Response("301 Moved Permanently", "", "Location: " + location + "\r\n");
        Assert.Equal(expected, _fetcher.Fetch(Feed).Error.Code);
        // The refused hop is never requested; a loop is followed five times and then dropped.
        Assert.Equal(expected == ErrorCode.SubscriptionTooManyRedirects ? HttpSubscriptionFetcher.MaximumRedirects + 1 : 1, _requests.Count);
    }

    [Fact]
    public void BodyAndHeaderSizesAndStatusesAreBounded()
    {
        // ASCII letters are one UTF-8 byte each, so full is exactly MaximumResponseBytes bytes;
        // any path other than /full gets one byte more.
        string full = new string('a', HttpSubscriptionFetcher.MaximumResponseBytes);
        _answer = path => Response("200 OK", path == "/full" ? full : full + "a", "subscription-userinfo: " + new string('u', 513) + "\r\n");
        SubscriptionFetchResult exact = _fetcher.Fetch("https://198.51.99.7/full");
        Assert.Equal(full.Length, exact.Body.Length);
        // The 513-character usage header is dropped without failing the fetch, so the exact-limit
        // body still succeeds, with a null UserInfo.
        Assert.Null(exact.UserInfo);
        // The feed path returns MaximumResponseBytes + 1 bytes and is refused as
        // SubscriptionTooLarge.
        Assert.Equal(ErrorCode.SubscriptionTooLarge, _fetcher.Fetch(Feed).Error.Code);

        _answer = path => Response("403 Forbidden", "no");
        BrinotoError refused = _fetcher.Fetch(Feed).Error;
        // A 403 fails as SubscriptionHttpStatus, with the status number in the error's "status"
        // argument.
        Assert.Equal((ErrorCode.SubscriptionHttpStatus, "403"), (refused.Code, refused.Arguments["status"]));
    }

    /// <summary>Accepts CONNECT, then speaks TLS as the feed, one request a connection.</summary>
    private void Serve()
    {
        while (true)
        {
            TcpClient client;
            // Accept throws once Dispose stops the listener, and returning ends the thread.
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // An IOException from a connection the client dropped, or closed before a full
                // head, ends only that connection; the loop goes on to accept the next one.
                try
                {
                    // The CONNECT head is read and discarded and its target host is ignored, so
                    // every tunnel reaches this fake feed.
                    ReadHead(stream);
                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    stream.Write(established, 0, established.Length);
                    using (var tls = new SslStream(stream))
                    {
                        // Server-side TLS 1.2 with the test certificate, no client certificate and
                        // no revocation check.
                        tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        // The request line holds method, path and version separated by spaces, so
                        // the second token is the path that picks the answer.
                        string path = ReadHead(tls).Split(' ')[1];
                        // The lock guards the list, which the server thread writes and the test
                        // thread reads.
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

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line is consumed; after CONNECT the next
    /// bytes are the TLS handshake and must stay in the stream for SslStream. Each byte is cast
    /// straight to char, which suits the ASCII heads here.
    /// </summary>
    private static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int b = stream.ReadByte();
            // If the stream ends before the blank line, the IOException thrown here is caught by
            // Serve.
            if (b < 0) throw new IOException("closed");
            head.Append((char)b);
        }
        // The returned head includes its trailing blank line.
        return head.ToString();
    }
}
