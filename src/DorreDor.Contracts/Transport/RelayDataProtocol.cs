/*
 * Builds and parses the two relay frame kinds, each starting with a type byte: a handshake frame
 * wrapping an opaque payload, and an encrypted packet frame with a fixed big-endian header and
 * then ciphertext. Each create method and its matching parse method check the same rules, so a
 * frame built here parses back to the same values. The handshake size cap comes from
 * RelayJoinProtocol.MaximumFrameLength.
 */
using System.Buffers.Binary;

namespace DorreDor.Contracts.Transport;

/// <summary>Defines the handshake frame and the length-prefixed encrypted packet frame carried over the relay.</summary>
public static class RelayDataProtocol
{
    public const int MaximumPayloadLength = 16 * 1024 * 1024;
    public const byte HandshakeFrameType = 1;

    public const byte EncryptedPacketFrameType = 2;
    public const byte MaximumLogicalChannel = 4;

    public static byte[] CreateHandshakeFrame(ReadOnlySpan<byte> handshakeFrame)
    {
        // The payload must be 1 to MaximumFrameLength bytes, and the frame is one byte longer to
        // hold the type byte.
        if (handshakeFrame.IsEmpty || handshakeFrame.Length > RelayJoinProtocol.MaximumFrameLength)
            throw new ArgumentOutOfRangeException(nameof(handshakeFrame));

        var frame = new byte[handshakeFrame.Length + 1];
        frame[0] = HandshakeFrameType;
        handshakeFrame.CopyTo(frame.AsSpan(1));
        return frame;
    }

    public static bool TryGetHandshakeFrame(ReadOnlySpan<byte> frame, out ReadOnlyMemory<byte> handshakeFrame)
    {
        // Accepts frames of 2 to MaximumFrameLength+1 bytes, so a frame holding only the type byte
        // is rejected.
        if (frame.Length <= 1 || frame.Length > RelayJoinProtocol.MaximumFrameLength + 1 || frame[0] != HandshakeFrameType)
        {
            handshakeFrame = default;
            return false;
        }

        // Copies the payload into a new array so the result stays valid after the caller's span is
        // gone.
        handshakeFrame = frame[1..].ToArray();
        return true;
    }

    public static byte[] CreateEncryptedPacketFrame(
        Guid requestId,
        long epoch,
        byte channel,
        ulong sequence,
        long timestampTicks,
        ReadOnlySpan<byte> ciphertext)
    {
        // The request id must be non-empty, epoch, sequence and timestamp must be positive, the
        // channel must be 0 to 4, and the ciphertext must be 1 byte to 16 MiB.
        if (requestId == Guid.Empty || epoch <= 0 || channel > MaximumLogicalChannel
            || sequence == 0 || timestampTicks <= 0
            || ciphertext.Length is <= 0 or > MaximumPayloadLength)
            throw new ArgumentOutOfRangeException(nameof(ciphertext));

        // The header is 46 bytes (1+16+8+1+8+8+4), so 100 bytes of ciphertext give a 146-byte
        // frame.
        var frame = new byte[1 + 16 + 8 + 1 + 8 + 8 + 4 + ciphertext.Length];
        var offset = 0;
        frame[offset++] = EncryptedPacketFrameType;
        // The Guid is written in its own byte layout, not big-endian, and the parser reads it back
        // the same way.
        requestId.TryWriteBytes(frame.AsSpan(offset, 16));
        offset += 16;
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(offset, 8), epoch);
        offset += 8;
        frame[offset++] = channel;
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(offset, 8), sequence);
        offset += 8;
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(offset, 8), timestampTicks);
        offset += 8;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(offset, 4), ciphertext.Length);
        offset += 4;
        ciphertext.CopyTo(frame.AsSpan(offset));
        return frame;
    }

    public static bool TryParseEncryptedPacketFrame(ReadOnlySpan<byte> frame, out RelayEncryptedPacket packet)
    {
        // Anything shorter than the 46-byte header is rejected before any field is read.
        if (frame.Length < 1 + 16 + 8 + 1 + 8 + 8 + 4 || frame[0] != EncryptedPacketFrameType)
        {
            packet = EmptyPacket();
            return false;
        }

        var offset = 1;
        var requestId = new Guid(frame.Slice(offset, 16));
        offset += 16;
        var epoch = BinaryPrimitives.ReadInt64BigEndian(frame.Slice(offset, 8));
        offset += 8;
        var channel = frame[offset++];
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(frame.Slice(offset, 8));
        offset += 8;
        var timestampTicks = BinaryPrimitives.ReadInt64BigEndian(frame.Slice(offset, 8));
        offset += 8;
        var ciphertextLength = BinaryPrimitives.ReadInt32BigEndian(frame.Slice(offset, 4));
        offset += 4;

        // The length field must match the remaining bytes exactly, so a frame with extra or
        // missing bytes fails.
        if (requestId == Guid.Empty || epoch <= 0 || channel > MaximumLogicalChannel || sequence == 0
            || timestampTicks <= 0 || ciphertextLength is <= 0 or > MaximumPayloadLength
            || frame.Length != offset + ciphertextLength)
        {
            packet = EmptyPacket();
            return false;
        }

        packet = new RelayEncryptedPacket(requestId, epoch, channel, sequence, timestampTicks, frame[offset..].ToArray());
        return true;
    }

    /// <summary>
    /// On failure, callers get a non-null packet with zeroed fields and empty ciphertext.
    /// </summary>
    private static RelayEncryptedPacket EmptyPacket() =>
        new(Guid.Empty, 0, 0, 0, 0, ReadOnlyMemory<byte>.Empty);
}

public sealed record RelayEncryptedPacket(
    Guid RequestId,
    long Epoch,
    byte Channel,
    ulong Sequence,
    long TimestampTicks,
    ReadOnlyMemory<byte> Ciphertext);
