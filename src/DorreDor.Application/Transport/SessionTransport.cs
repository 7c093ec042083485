using DorreDor.Application.Devices;
using DorreDor.Contracts.Transport;

namespace DorreDor.Application.Transport;

/// <summary>
/// The logical channels an encrypted packet travels on; RelayDataProtocol refuses any value above
/// Clipboard.
/// </summary>
public enum TransportLogicalChannel : byte
{
    Control = 0,
    Video = 1,
    Audio = 2,
    Input = 3,
    Clipboard = 4
}

public sealed record EncryptedPacketMetadata(
    Guid SessionRequestId,
    long ConnectionEpoch,
    TransportLogicalChannel Channel,
    ulong SequenceNumber,
    long TimestampTicks);

public sealed record EncryptedTransportPacket(EncryptedPacketMetadata Metadata, ReadOnlyMemory<byte> Ciphertext);

/// <summary>
/// ReconnectHandshakeFactory supplies a fresh handshake for each reconnect attempt; without it a
/// lost connection is not retried.
/// </summary>
public sealed record SessionTransportConnectRequest(
    Guid SessionRequestId,
    RegisteredDeviceIdentity Participant,
    RelayPeerIdentityDescriptor PeerIdentity,
    RelayEndpoint RelayEndpoint,
    AuthenticatedHandshakeSession HandshakeSession,
    Func<AuthenticatedHandshakeSession>? ReconnectHandshakeFactory = null);

public interface ISessionTransport
{
    SessionTransportState State { get; }

    event EventHandler<EncryptedTransportPacket> PacketReceived;

    Task ConnectAsync(SessionTransportConnectRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Returns false rather than throwing when the transport cannot send the packet now.
    /// </summary>
    ValueTask<bool> TrySendAsync(EncryptedTransportPacket packet, CancellationToken cancellationToken);

    Task CloseAsync(SessionTransportTerminalReason reason, CancellationToken cancellationToken);
}

public enum SessionTransportTerminalReason
{
    LocalClose,
    PeerClosed,
    SessionEnded,
    Faulted
}

public interface ITransportDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public sealed class SystemTransportDelay : ITransportDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, cancellationToken);
}

public static class TransportReconnectPolicy
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MaximumDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 500 ms for the first attempt, doubling with each one after it, never above 30 s.
    /// </summary>
    public static TimeSpan GetDelay(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Past six doublings the cap is already reached, so the shift never overflows.
        var delay = InitialDelay * (1L << Math.Min(attempt, 6));
        return delay < MaximumDelay ? delay : MaximumDelay;
    }
}
