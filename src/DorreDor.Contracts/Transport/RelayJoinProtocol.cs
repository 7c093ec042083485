using System.Text;
using System.Buffers.Binary;

namespace DorreDor.Contracts.Transport;

/// <summary>Defines the length-prefixed join frame sent by a participant to the relay.</summary>
public sealed class RelayJoinProtocol
{
    /// <summary>
    /// The data payload cap (16 MiB) plus 1024 bytes of headroom.
    /// </summary>
    public const int MaximumFrameLength = RelayDataProtocol.MaximumPayloadLength + 1024;

    public static byte[] CreateJoinFrame(ReadOnlySpan<byte> ticket)
    {
        if (ticket.IsEmpty || ticket.Length > MaximumFrameLength)
            throw new ArgumentOutOfRangeException(nameof(ticket));

        // Four-byte big-endian length prefix, then the ticket; a 10-byte ticket gives a 14-byte
        // frame.
        var frame = new byte[4 + ticket.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, ticket.Length);
        ticket.CopyTo(frame.AsSpan(4));
        return frame;
    }

    /// <summary>Creates the relay control frame that marks a peer as ready.</summary>
    public static byte[] CreatePeerReadyFrame(string peerDeviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(peerDeviceId);
        // The ready marker is wrapped in a normal join frame, so it carries the length prefix.
        return CreateJoinFrame(Encoding.UTF8.GetBytes("ready:" + peerDeviceId));
    }

    /// <summary>
    /// Checks the raw start of the span; a frame still holding its four-byte prefix will not match.
    /// </summary>
    public static bool IsPeerReady(ReadOnlySpan<byte> frame) => frame.StartsWith("ready:"u8);
}
