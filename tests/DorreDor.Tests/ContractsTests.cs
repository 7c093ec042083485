using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using DorreDor.Contracts;
using DorreDor.Contracts.Devices;
using DorreDor.Contracts.Sessions;
using DorreDor.Contracts.Transport;

namespace DorreDor.Tests;

public sealed class ContractsTests
{
    private static readonly Guid RequestId = Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff");

    [Theory]
    [InlineData(1, 3, 1, 2, true)]
    [InlineData(1, 3, 1, 3, true)]
    [InlineData(1, 3, 1, 4, false)]
    [InlineData(1, 3, 2, 0, false)]
    public void ProtocolVersionNeedsSameMajorAndAtLeastTheOtherMinor(int major, int minor, int otherMajor, int otherMinor, bool compatible) =>
        Assert.Equal(compatible, new ProtocolVersion((ushort)major, (ushort)minor)
            .IsCompatibleWith(new ProtocolVersion((ushort)otherMajor, (ushort)otherMinor)));

    [Fact]
    public void JoinFrameIsBigEndianLengthThenTicket()
    {
        var frame = RelayJoinProtocol.CreateJoinFrame("0123456789"u8);

        Assert.Equal(14, frame.Length);
        Assert.Equal(10, BinaryPrimitives.ReadInt32BigEndian(frame));
        Assert.Equal("0123456789"u8.ToArray(), frame[4..]);
        Assert.Throws<ArgumentOutOfRangeException>(() => RelayJoinProtocol.CreateJoinFrame([]));
    }

    [Fact]
    public void PeerReadyIsRecognisedOnlyWithoutItsLengthPrefix()
    {
        var frame = RelayJoinProtocol.CreatePeerReadyFrame("R1-AB12-CD34-EF56");

        Assert.Equal("ready:R1-AB12-CD34-EF56", Encoding.UTF8.GetString(frame, 4, frame.Length - 4));
        Assert.True(RelayJoinProtocol.IsPeerReady(frame.AsSpan(4)));
        Assert.False(RelayJoinProtocol.IsPeerReady(frame));
    }

    [Fact]
    public void HandshakeAndPacketFramesRoundTripThroughTheirParsers()
    {
        Assert.True(RelayDataProtocol.TryGetHandshakeFrame(RelayDataProtocol.CreateHandshakeFrame([7, 8, 9]), out var handshake));
        Assert.Equal(new byte[] { 7, 8, 9 }, handshake.ToArray());

        var frame = RelayDataProtocol.CreateEncryptedPacketFrame(RequestId, 3, 4, 17, 99, [1, 2, 3]);
        Assert.True(RelayDataProtocol.TryParseEncryptedPacketFrame(frame, out var packet));
        Assert.Equal((RequestId, 3L, (byte)4, 17UL, 99L), (packet.RequestId, packet.Epoch, packet.Channel, packet.Sequence, packet.TimestampTicks));
        Assert.Equal(new byte[] { 1, 2, 3 }, packet.Ciphertext.ToArray());
    }

    /// <summary>
    /// Each header field is overwritten in a valid frame at its offset: request id at 1, epoch at 17,
    /// channel at 25, sequence at 26, timestamp at 34, length at 42.
    /// </summary>
    [Theory]
    [InlineData("request id")]
    [InlineData("epoch")]
    [InlineData("channel")]
    [InlineData("sequence")]
    [InlineData("timestamp")]
    [InlineData("length")]
    public void PacketParserRefusesEachInvalidHeaderField(string field)
    {
        var frame = RelayDataProtocol.CreateEncryptedPacketFrame(RequestId, 3, 4, 17, 99, [1, 2, 3]);
        switch (field)
        {
            case "request id": frame.AsSpan(1, 16).Clear(); break;
            case "epoch": BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(17), 0); break;
            case "channel": frame[25] = 5; break;
            case "sequence": BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(26), 0); break;
            case "timestamp": BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(34), -1); break;
            case "length": BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(42), 4); break;
        }

        Assert.False(RelayDataProtocol.TryParseEncryptedPacketFrame(frame, out var packet));
        Assert.Equal(Guid.Empty, packet.RequestId);
    }

    [Fact]
    public void ControlPlaneRecordsTravelAsJson()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var expires = new DateTimeOffset(2026, 12, 14, 8, 30, 0, TimeSpan.FromHours(2));
        var registration = new RegisterDeviceRequest(RequestId, "key", "Desk", new ProtocolVersion(1, 2));
        var ticket = new RelayConnectionTicketResponse("ticket", RequestId, "R1-AB12-CD34-EF56", 2, expires);
        var validation = new RelayTicketValidationResponse(RequestId, "R1-AB12-CD34-EF56", 2, expires,
            [new RelayPeerIdentityDescriptor("R1-AB12-CD34-EF56", "key")]);
        var pending = new PendingSessionRequestsResponse(
            [new SessionRequestResponse(RequestId, "R1-AB12-CD34-EF56", "R1-ZZ99-YY88-XX77", "Requested", expires)]);

        T RoundTrip<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, options), options)!;

        Assert.Equal(registration, RoundTrip(registration));
        Assert.Equal(ticket, RoundTrip(ticket));
        Assert.Equal(expires.Offset, RoundTrip(ticket).ExpiresAtUtc.Offset);
        // Lists compare by reference inside a record, so their items are compared on their own.
        var validationBack = RoundTrip(validation);
        Assert.Equal(validation.Participants, validationBack.Participants);
        Assert.Equal(validation, validationBack with { Participants = validation.Participants });
        Assert.Equal(pending.Requests, RoundTrip(pending).Requests);
    }
}
