/*
 * Joins a relay over QUIC, authenticates the peer over it and then carries encrypted packets both
 * ways on one bidirectional stream. ConnectAsync checks the relay ticket, dials with TLS 1.3,
 * sends a join frame, waits for the relay's peer-ready reply, runs the authenticated handshake and
 * starts a background receive loop that raises PacketReceived. Every frame read is a 4-byte
 * big-endian length followed by that many bytes. gate serializes connect and close, and writeGate
 * serializes writes. When the receive loop fails while a reconnect handshake factory is present
 * and the state is Degraded, a reconnect loop retries ConnectAsync with a fresh handshake until it
 * succeeds or is cancelled.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Text;
using DorreDor.Application.Transport;
using DorreDor.Contracts.Transport;

namespace DorreDor.Infrastructure.Networking.Transport;

/// <summary>
/// The secure QUIC implementation. Only encrypted packets, never a distinct
/// application protocol, cross the relay stream.
/// </summary>
[RequiresPreviewFeatures]
[SupportedOSPlatform("windows")]
public sealed class QuicSessionTransport : ISessionTransport, IAsyncDisposable, ITransportEphemeralState
{
    /// <summary>
    /// ReadFrameAsync rejects any announced length above this cap before it allocates the payload
    /// buffer.
    /// </summary>
    private const int MaximumRelayFrameBytes = RelayJoinProtocol.MaximumFrameLength;

    /// <summary>
    /// Owns every state transition; State only reads it.
    /// </summary>
    private readonly SessionTransportLifecycle lifecycle;
    /// <summary>
    /// When this is null, ConnectAsync always throws PlatformNotSupportedException.
    /// </summary>
    private readonly IRelayTicketClient? ticketClient;
    private readonly ITransportDelay delay;
    /// <summary>
    /// DisposeResourcesAsync swaps this and controlStream to null with Interlocked.Exchange, so
    /// each object is disposed at most once even when the fault paths overlap.
    /// </summary>
    private QuicConnection? connection;
    private QuicStream? controlStream;
    /// <summary>
    /// Holds the handshake last passed to ConnectAsync, so that Clear can close it.
    /// </summary>
    private AuthenticatedHandshakeSession? handshakeSession;
    private Task? receiveLoop;
    /// <summary>
    /// Taken by ConnectAsync and CloseAsync, and by ConnectAsync again when it is called from the
    /// reconnect loop.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Kept separate from gate because handshake writes happen while ConnectAsync holds gate, and
    /// SemaphoreSlim is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private EventHandler<EncryptedTransportPacket>? packetReceived;
    /// <summary>
    /// Token source of the current reconnect loop; a newer loop replaces it, and CloseAsync and
    /// DisposeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? reconnectCancellation;

    public QuicSessionTransport(
        IRelayTicketClient? ticketClient = null,
        ITransportDelay? delay = null)
    {
        this.ticketClient = ticketClient;
        this.delay = delay ?? new SystemTransportDelay();
        lifecycle = new SessionTransportLifecycle(this);
    }

    public SessionTransportState State => lifecycle.State;

    public event EventHandler<EncryptedTransportPacket> PacketReceived
    {
        add { packetReceived += value; }
        remove { packetReceived -= value; }
    }

    public async Task ConnectAsync(SessionTransportConnectRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The handshake must be bound to the same request id and expected peer device id as the
        // request; any failed prerequisite, even a missing ticket client, surfaces as
        // PlatformNotSupportedException.
        if (request.SessionRequestId == Guid.Empty
            || request.HandshakeSession is null
            || request.HandshakeSession.Parameters.RequestId != request.SessionRequestId
            || request.HandshakeSession.Parameters.ExpectedPeerDeviceId != request.PeerIdentity.DeviceId
            || ticketClient is null
            || !QuicConnection.IsSupported)
        {
            throw new PlatformNotSupportedException("The secure QUIC transport prerequisites are unavailable.");
        }

        // Cancellation while waiting throws before any state changes.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            handshakeSession = request.HandshakeSession;
            // The using disposes the ticket when the try block ends; its bytes are only needed for
            // the join frame.
            using var ticket = await ticketClient.AcquireAsync(request.Participant, request.SessionRequestId, request.RelayEndpoint, cancellationToken).ConfigureAwait(false);
            // The ticket must carry the handshake's connection epoch and not be expired; a ticket
            // for epoch 3 against a handshake for epoch 4 is rejected.
            if (ticket.ConnectionEpoch != request.HandshakeSession.Parameters.ConnectionEpoch
                || ticket.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                throw new InvalidDataException("The relay ticket binding is invalid.");
            }

            // The lifecycle goes through connect and authenticated before dialing, establishment
            // after the join is sent, and connected only after the handshake.
            lifecycle.BeginConnect();
            lifecycle.MarkAuthenticated();
            var relayAddress = request.RelayEndpoint.Address;
            // No certificate validation callback is set, so the relay certificate gets default
            // .NET validation against TargetHost.
            connection = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
            {
                RemoteEndPoint = new DnsEndPoint(relayAddress.Host, relayAddress.Port),
                ClientAuthenticationOptions = new SslClientAuthenticationOptions
                {
                    TargetHost = relayAddress.Host,
                    ApplicationProtocols = [new SslApplicationProtocol("dorredor-relay-v1")],
                    EnabledSslProtocols = SslProtocols.Tls13
                }
            }, cancellationToken).ConfigureAwait(false);

            controlStream = await connection.OpenOutboundStreamAsync(QuicStreamType.Bidirectional, cancellationToken).ConfigureAwait(false);
            // The join frame is written directly, outside writeGate, since nothing else can write
            // before connect finishes.
            var join = RelayJoinProtocol.CreateJoinFrame(ticket.Ticket.Value.Span);
            await controlStream.WriteAsync(join, cancellationToken).ConfigureAwait(false);
            lifecycle.BeginEstablishment();

            // The relay's first reply must be a peer-ready frame.
            var ready = await ReadFrameAsync(controlStream, cancellationToken).ConfigureAwait(false);
            if (!RelayJoinProtocol.IsPeerReady(ready))
            {
                throw new InvalidDataException("Relay did not confirm peer pairing.");
            }

            // The rest of the ready frame must be the expected peer device id; "ready:abc" yields
            // "abc" and is compared ordinally.
            var expectedPrefix = Encoding.UTF8.GetBytes("ready:");
            var actual = ready[expectedPrefix.Length..];
            if (!string.Equals(Encoding.UTF8.GetString(actual), request.PeerIdentity.DeviceId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Relay peer binding is invalid.");
            }

            await RunHandshakeAsync(request.HandshakeSession, cancellationToken).ConfigureAwait(false);
            lifecycle.MarkConnected();
            // Started without being awaited and with CancellationToken.None, so it outlives the
            // caller's token; it ends only when a read or a check fails.
            receiveLoop = ReceiveAsync(request, ticket.ConnectionEpoch, CancellationToken.None);
        }
        catch
        {
            // Any failure, the handshake included, faults the handshake and the lifecycle and
            // releases QUIC resources, then rethrows the original exception.
            request.HandshakeSession.Fault();
            lifecycle.Fault();
            await DisposeResourcesAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public ValueTask<bool> TrySendAsync(EncryptedTransportPacket packet, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // Returns false instead of throwing when the transport cannot send; write failures still
        // propagate as exceptions.
        return new ValueTask<bool>(SendAsync(packet, cancellationToken));
    }

    public async Task CloseAsync(SessionTransportTerminalReason reason, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancelled before the state check so that a pending reconnect loop stops even if the
            // transport is already closed.
            reconnectCancellation?.Cancel();
            // A second close is a no-op.
            if (State is SessionTransportState.Closed or SessionTransportState.Terminated)
            {
                return;
            }

            lifecycle.BeginClose();
            await DisposeResourcesAsync().ConfigureAwait(false);
            lifecycle.CompleteClose(reason);
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Does not take gate, so it can run while a connect or close is pending.
        reconnectCancellation?.Cancel();
        await DisposeResourcesAsync().ConfigureAwait(false);
        lifecycle.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// Closes and detaches the handshake, but only drops the stream and connection references
    /// without disposing them.
    /// </summary>
    public void Clear()
    {
        Interlocked.Exchange(ref handshakeSession, null)?.Close();
        controlStream = null;
        connection = null;
    }

    private async ValueTask DisposeResourcesAsync()
    {
        var stream = Interlocked.Exchange(ref controlStream, null);
        if (stream is not null)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }

        var currentConnection = Interlocked.Exchange(ref connection, null);
        if (currentConnection is not null)
        {
            await currentConnection.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<bool> SendAsync(EncryptedTransportPacket packet, CancellationToken cancellationToken)
    {
        // Sends only in the Encrypted state with a live stream, a non-empty request id and a
        // positive epoch; otherwise it returns false without writing.
        if (State != SessionTransportState.Encrypted
            || controlStream is null
            || packet.Metadata.SessionRequestId == Guid.Empty
            || packet.Metadata.ConnectionEpoch <= 0)
        {
            return false;
        }

        // The logical channel is narrowed to a single byte in the frame.
        var frame = RelayDataProtocol.CreateEncryptedPacketFrame(
            packet.Metadata.SessionRequestId,
            packet.Metadata.ConnectionEpoch,
            (byte)packet.Metadata.Channel,
            packet.Metadata.SequenceNumber,
            packet.Metadata.TimestampTicks,
            packet.Ciphertext.Span);
        await WriteFrameAsync(frame, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The initiator sends hello, reads the peer hello, sends its finish, then reads the responder
    /// finish; the responder mirrors that order. The transport is established only after all four
    /// messages.
    /// </summary>
    private async Task RunHandshakeAsync(AuthenticatedHandshakeSession handshake, CancellationToken cancellationToken)
    {
        if (handshake.Parameters.LocalRole == HandshakeRole.Initiator)
        {
            await SendHandshakeAsync(handshake.CreateClientHello(), cancellationToken).ConfigureAwait(false);
            handshake.ProcessPeerHello(await ReceiveHandshakeAsync(cancellationToken).ConfigureAwait(false));
            await SendHandshakeAsync(handshake.CreateInitiatorHandshakeFinish(), cancellationToken).ConfigureAwait(false);
            handshake.ProcessResponderHandshakeFinish(await ReceiveHandshakeAsync(cancellationToken).ConfigureAwait(false));
        }
        else
        {
            var clientHello = await ReceiveHandshakeAsync(cancellationToken).ConfigureAwait(false);
            await SendHandshakeAsync(handshake.ProcessClientHello(clientHello), cancellationToken).ConfigureAwait(false);
            var clientFinish = await ReceiveHandshakeAsync(cancellationToken).ConfigureAwait(false);
            await SendHandshakeAsync(handshake.ProcessInitiatorHandshakeFinish(clientFinish), cancellationToken).ConfigureAwait(false);
        }

        handshake.EstablishTransport();
    }

    private async Task SendHandshakeAsync(byte[] frame, CancellationToken cancellationToken)
    {
        await WriteFrameAsync(RelayDataProtocol.CreateHandshakeFrame(frame), cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> ReceiveHandshakeAsync(CancellationToken cancellationToken)
    {
        // A frame that is not a handshake frame throws, and the payload is copied out into its own
        // array.
        var frame = await ReadFrameAsync(controlStream ?? throw new InvalidOperationException("The control stream is unavailable."), cancellationToken).ConfigureAwait(false);
        if (!RelayDataProtocol.TryGetHandshakeFrame(frame, out var handshake))
        {
            throw new InvalidDataException("The relay handshake frame is invalid.");
        }

        return handshake.ToArray();
    }

    /// <summary>
    /// Reads frames until one fails; a frame that does not parse, or carries another request id or
    /// epoch, ends the loop.
    /// </summary>
    private async Task ReceiveAsync(SessionTransportConnectRequest request, long connectionEpoch, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var frame = await ReadFrameAsync(controlStream ?? throw new EndOfStreamException(), cancellationToken).ConfigureAwait(false);
                if (!RelayDataProtocol.TryParseEncryptedPacketFrame(frame, out var packet)
                    || packet.RequestId != request.SessionRequestId
                    || packet.Epoch != connectionEpoch)
                {
                    throw new InvalidDataException("The relay packet binding is invalid.");
                }

                // Handlers run on the loop itself, so an exception from a handler also ends the
                // loop and triggers the fault path.
                packetReceived?.Invoke(this, new EncryptedTransportPacket(new EncryptedPacketMetadata(
                    packet.RequestId,
                    packet.Epoch,
                    (TransportLogicalChannel)packet.Channel,
                    packet.Sequence,
                    packet.TimestampTicks), packet.Ciphertext));
            }
        }
        catch
        {
            lifecycle.Fault();
            await DisposeResourcesAsync().ConfigureAwait(false);
            // State is read after Fault, so whether a reconnect starts depends on the state Fault
            // leaves behind.
            if (request.ReconnectHandshakeFactory is not null && State == SessionTransportState.Degraded)
            {
                // Fire-and-forget; the reconnect loop handles its own failures.
                _ = ReconnectAsync(request);
            }
        }
    }

    private async Task ReconnectAsync(SessionTransportConnectRequest request)
    {
        var nextCancellation = new CancellationTokenSource();
        // Installing a new source cancels and disposes the previous one, so an older reconnect
        // loop stops.
        var previousCancellation = Interlocked.Exchange(ref reconnectCancellation, nextCancellation);
        previousCancellation?.Cancel();
        previousCancellation?.Dispose();

        try
        {
            lifecycle.BeginReconnect();
            // The attempt counter selects the policy delay; there is no attempt cap, so the loop
            // runs until a connect succeeds or it is cancelled.
            for (var attempt = 0; !nextCancellation.IsCancellationRequested; attempt++)
            {
                await delay.DelayAsync(TransportReconnectPolicy.GetDelay(attempt), nextCancellation.Token).ConfigureAwait(false);
                var replacementHandshake = request.ReconnectHandshakeFactory!();
                try
                {
                    // A record copy of the request carries the fresh handshake; ConnectAsync
                    // starts a new receive loop on success.
                    await ConnectAsync(request with { HandshakeSession = replacementHandshake }, nextCancellation.Token).ConfigureAwait(false);
                    return;
                }
                catch (OperationCanceledException) when (nextCancellation.IsCancellationRequested)
                {
                    // Cancellation disposes the unused handshake and ends the loop.
                    replacementHandshake.Dispose();
                    return;
                }
                catch
                {
                    // Any other failure disposes the handshake; ConnectAsync has already faulted
                    // the lifecycle, and a Degraded state is moved back into reconnecting before
                    // the next delay.
                    replacementHandshake.Dispose();
                    if (State == SessionTransportState.Degraded)
                    {
                        lifecycle.BeginReconnect();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (nextCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Clears the field only if it still holds this loop's source, so a newer loop's source
            // survives.
            Interlocked.CompareExchange(ref reconnectCancellation, null, nextCancellation);
            nextCancellation.Dispose();
        }
    }

    private async Task WriteFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken)
    {
        await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stream = controlStream ?? throw new InvalidOperationException("The control stream is unavailable.");
            // Each payload is wrapped by the same CreateJoinFrame call used for the join message
            // before it is written.
            await stream.WriteAsync(RelayJoinProtocol.CreateJoinFrame(frame.Span), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            writeGate.Release();
        }
    }

    private static async Task<byte[]> ReadFrameAsync(QuicStream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        // A header of 00 00 01 00 announces 256 bytes; a zero, negative or over-cap length throws.
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is <= 0 or > MaximumRelayFrameBytes)
        {
            throw new InvalidDataException("Relay response frame length is invalid.");
        }

        var response = new byte[length];
        await ReadExactlyAsync(stream, response, cancellationToken).ConfigureAwait(false);
        return response;
    }

    private static async Task ReadExactlyAsync(QuicStream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        // ReadAsync may return fewer bytes than asked, so the loop continues until the buffer is
        // full; a read of 0 means the stream ended.
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            offset += read;
        }
    }
}
