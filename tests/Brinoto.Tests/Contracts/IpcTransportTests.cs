using System;
using System.IO;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Xunit;

namespace Brinoto.Tests.Contracts;

public class IpcTransportTests
{
    [Fact]
    public void RequestCrossesTheWireAndPassesValidation()
    {
        IpcEnvelope sent = IpcEnvelope.CreateRequest(IpcMethods.Ping,
            IpcJson.Serialize(new PingRequest { Nonce = "n-\u0645\u0631\u062d\u0628\u0627" }));
        MemoryStream wire = new MemoryStream();
        IpcFrameCodec.WriteFrame(wire, IpcJson.Serialize(sent));
        IpcFrameCodec.WriteFrame(wire, IpcJson.Serialize(sent));
        wire.Position = 0;

        byte[] bytes = wire.ToArray();
        int firstLength = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        Assert.Equal(bytes.Length / 2 - IpcLimits.FramePrefixBytes, firstLength);

        for (int i = 0; i < 2; i++)
        {
            IpcEnvelope received = IpcJson.TryDeserialize<IpcEnvelope>(IpcFrameCodec.ReadFrame(wire));
            Assert.Equal(IpcRejectionReason.None, IpcEnvelopeValidator.ValidateRequest(received, out string detail));
            Assert.Equal(string.Empty, detail);
            Assert.Equal(sent.MessageId, received.MessageId);
            Assert.Equal("n-\u0645\u0631\u062d\u0628\u0627", IpcJson.TryDeserialize<PingRequest>(received.Payload).Nonce);
        }

        // Only the end between frames is a clean end.
        Assert.Null(IpcFrameCodec.ReadFrame(wire));
    }

    [Theory]
    [InlineData(new byte[] { 0, 0 })]                               // ends inside the prefix
    [InlineData(new byte[] { 0, 0, 0, 5, (byte)'{', (byte)'}' })]   // ends inside the body
    [InlineData(new byte[] { 0, 0, 0, 0 })]                         // zero length
    [InlineData(new byte[] { 0, 0x40, 0, 1 })]                      // one byte over the maximum
    [InlineData(new byte[] { 0, 0, 0, 2, 0xC3, 0x28 })]             // not UTF-8
    public void ReadFrameRefusesBrokenFrames(byte[] bytes)
    {
        Assert.Throws<IpcProtocolException>(() => IpcFrameCodec.ReadFrame(new MemoryStream(bytes)));
    }

    [Fact]
    public void WriteFrameRefusesABodyOverTheLimitAndWritesNothing()
    {
        MemoryStream wire = new MemoryStream();
        Assert.Throws<IpcProtocolException>(() => IpcFrameCodec.WriteFrame(wire, new string('a', IpcLimits.MaximumFrameBytes + 1)));
        Assert.Equal(0, wire.Length);
    }

    [Theory]
    [InlineData("major-and-kind", IpcRejectionReason.ContractMajorMismatch)]
    [InlineData("kind-unknown", IpcRejectionReason.InvalidKind)]
    [InlineData("kind-undefined", IpcRejectionReason.InvalidKind)]
    [InlineData("kind-response", IpcRejectionReason.UnexpectedKind)]
    [InlineData("id-missing", IpcRejectionReason.InvalidMessageId)]
    [InlineData("id-long", IpcRejectionReason.InvalidMessageId)]
    [InlineData("correlation-long", IpcRejectionReason.InvalidMessageId)]
    [InlineData("method-missing", IpcRejectionReason.UnknownMethod)]
    [InlineData("method-topic", IpcRejectionReason.UnknownMethod)]
    [InlineData("method-long", IpcRejectionReason.UnknownMethod)]
    [InlineData("payload-large", IpcRejectionReason.PayloadTooLarge)]
    public void ValidatorRefusesMalformedRequests(string fault, IpcRejectionReason expected)
    {
        IpcEnvelope envelope = IpcEnvelope.CreateRequest(IpcMethods.Ping, null);
        string tooLong = new string('a', IpcLimits.MaximumMessageIdLength + 1);
        switch (fault)
        {
            case "major-and-kind": envelope.ContractMajor = 1; envelope.Kind = IpcMessageKind.Unknown; break;
            case "kind-unknown": envelope.Kind = IpcMessageKind.Unknown; break;
            case "kind-undefined": envelope.Kind = (IpcMessageKind)9; break;
            case "kind-response": envelope.Kind = IpcMessageKind.Response; break;
            case "id-missing": envelope.MessageId = string.Empty; break;
            case "id-long": envelope.MessageId = tooLong; break;
            case "correlation-long": envelope.CorrelationId = tooLong; break;
            case "method-missing": envelope.Method = null; break;
            case "method-topic": envelope.Method = "log"; break;
            case "method-long": envelope.Method = new string('p', IpcLimits.MaximumMethodLength + 1); break;
            case "payload-large": envelope.Payload = new string('x', IpcLimits.MaximumFrameBytes + 1); break;
        }

        Assert.Equal(expected, IpcEnvelopeValidator.ValidateRequest(envelope, out string detail));
        Assert.NotEqual(string.Empty, detail);
    }

    [Fact]
    public void ValidatorRefusesAFrameThatDecodedToNothing()
    {
        Assert.Equal(IpcRejectionReason.Malformed, IpcEnvelopeValidator.ValidateRequest(null, out string detail));
        Assert.NotEqual(string.Empty, detail);
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"Nonce\":")]                                          // malformed
    [InlineData("{\"Nonce\":\"a\",\"Extra\":1}")]                         // unknown field
    [InlineData("{\"$type\":\"System.Object\",\"Nonce\":\"a\"}")]         // type names are not honoured
    [InlineData("{\"Nonce\":\"a\"} {\"Nonce\":\"b\"}")]                  // text after the value
    public void IpcJsonRefusesAnythingButOneKnownValue(string json)
    {
        Assert.Null(IpcJson.TryDeserialize<PingRequest>(json));
    }

    [Theory]
    [InlineData(IpcLimits.MaximumJsonDepth - 1, true)]
    [InlineData(IpcLimits.MaximumJsonDepth + 1, false)]
    public void IpcJsonBoundsNestingDepth(int depth, bool accepted)
    {
        string json = new string('[', depth) + new string(']', depth);
        Assert.Equal(accepted, IpcJson.TryDeserialize<object>(json) != null);
    }
}
