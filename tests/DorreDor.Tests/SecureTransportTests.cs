using System.Security.Cryptography;
using DorreDor.Application.Devices;
using DorreDor.Application.Transport;
using DorreDor.Contracts.Transport;
using DorreDor.Infrastructure.Networking.Transport;

namespace DorreDor.Tests;

public sealed class SecureTransportTests
{
    private static readonly Guid RequestId = Guid.NewGuid();
    private readonly RegisteredDeviceIdentity initiatorIdentity = TestIdentities.Create("R1-AAAA-1111-AAAA");
    private readonly RegisteredDeviceIdentity responderIdentity = TestIdentities.Create("R1-BBBB-2222-BBBB");

    private static AuthenticatedHandshakeSession Session(
        HandshakeRole role, RegisteredDeviceIdentity local, RegisteredDeviceIdentity expectedPeer, long epoch = 1) =>
        new(new HandshakeParameters(RequestId, epoch, role, local, expectedPeer.DeviceId, expectedPeer.Key.PublicIdentityKey));

    [Fact]
    public void InitiatorAndResponderAuthenticateEachOther()
    {
        using var initiator = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity);
        using var responder = Session(HandshakeRole.Responder, responderIdentity, initiatorIdentity);

        // The order QuicSessionTransport.RunHandshakeAsync drives on each side.
        initiator.ProcessPeerHello(responder.ProcessClientHello(initiator.CreateClientHello()));
        initiator.ProcessResponderHandshakeFinish(responder.ProcessInitiatorHandshakeFinish(initiator.CreateInitiatorHandshakeFinish()));
        initiator.EstablishTransport();
        responder.EstablishTransport();
    }

    [Fact]
    public void ResponderSigningWithAnotherKeyIsRefused()
    {
        var impostor = TestIdentities.Create(responderIdentity.DeviceId);
        using var initiator = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity);
        using var responder = Session(HandshakeRole.Responder, impostor, initiatorIdentity);

        var hello = responder.ProcessClientHello(initiator.CreateClientHello());

        Assert.Throws<CryptographicException>(() => initiator.ProcessPeerHello(hello));
        Assert.Throws<InvalidOperationException>(() => initiator.CreateInitiatorHandshakeFinish());
        Assert.Throws<InvalidOperationException>(() => initiator.EstablishTransport());
    }

    [Fact]
    public void ResponderForAnotherDeviceIsRefused()
    {
        var otherDevice = responderIdentity with { DeviceId = "R1-CCCC-3333-CCCC" };
        using var initiator = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity);
        using var responder = Session(HandshakeRole.Responder, otherDevice, initiatorIdentity);

        Assert.Throws<CryptographicException>(() => initiator.ProcessPeerHello(responder.ProcessClientHello(initiator.CreateClientHello())));
    }

    [Fact]
    public void InitiatorSigningWithAnotherKeyIsRefusedByTheResponder()
    {
        var impostor = TestIdentities.Create(initiatorIdentity.DeviceId);
        using var initiator = Session(HandshakeRole.Initiator, impostor, responderIdentity);
        using var responder = Session(HandshakeRole.Responder, responderIdentity, initiatorIdentity);
        initiator.ProcessPeerHello(responder.ProcessClientHello(initiator.CreateClientHello()));

        Assert.Throws<CryptographicException>(() => responder.ProcessInitiatorHandshakeFinish(initiator.CreateInitiatorHandshakeFinish()));
    }

    [Fact]
    public void SidesBoundToDifferentEpochsDoNotAgree()
    {
        using var initiator = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity, epoch: 1);
        using var responder = Session(HandshakeRole.Responder, responderIdentity, initiatorIdentity, epoch: 2);

        Assert.Throws<CryptographicException>(() => initiator.ProcessPeerHello(responder.ProcessClientHello(initiator.CreateClientHello())));
    }

    [Fact]
    public void StepsOutOfOrderOrRoleThrow()
    {
        using var initiator = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity);
        using var responder = Session(HandshakeRole.Responder, responderIdentity, initiatorIdentity);

        Assert.Throws<InvalidOperationException>(() => initiator.CreateInitiatorHandshakeFinish());
        Assert.Throws<InvalidOperationException>(() => responder.CreateClientHello());
        Assert.Throws<InvalidOperationException>(() => responder.EstablishTransport());
        var hello = initiator.CreateClientHello();
        Assert.Throws<InvalidOperationException>(() => initiator.CreateClientHello());
        responder.Close();
        Assert.Throws<InvalidOperationException>(() => responder.ProcessClientHello(hello));
    }

    [Fact]
    public async Task QuicTransportRefusesWithoutQuicAndSendsNothingBeforeAConnection()
    {
        var tickets = new CountingTicketClient();
        await using var transport = new QuicSessionTransport(tickets);
        using var handshake = Session(HandshakeRole.Initiator, initiatorIdentity, responderIdentity);
        var request = new SessionTransportConnectRequest(RequestId, initiatorIdentity,
            new RelayPeerIdentityDescriptor(responderIdentity.DeviceId, responderIdentity.Key.PublicIdentityKey),
            new RelayEndpoint(new Uri("https://relay.invalid:4433")), handshake);

        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => transport.ConnectAsync(request, CancellationToken.None));
        Assert.Equal(0, tickets.Calls);
        Assert.Equal(SessionTransportState.Disconnected, transport.State);
        var packet = new EncryptedTransportPacket(new EncryptedPacketMetadata(RequestId, 1, TransportLogicalChannel.Video, 1, 1), new byte[] { 1 });
        Assert.False(await transport.TrySendAsync(packet, CancellationToken.None));
    }

    [Fact]
    public void FaultBeforeEncryptionFaultsAndAfterItDegrades()
    {
        using var lifecycle = new SessionTransportLifecycle(new CountingState());
        lifecycle.BeginConnect();
        lifecycle.Fault();
        Assert.Equal(SessionTransportState.Faulted, lifecycle.State);
        Assert.Throws<InvalidOperationException>(() => lifecycle.BeginReconnect());

        lifecycle.BeginConnect();
        lifecycle.MarkAuthenticated();
        lifecycle.BeginEstablishment();
        lifecycle.MarkConnected();
        Assert.Equal(SessionTransportState.Encrypted, lifecycle.State);
        lifecycle.Fault();
        Assert.Equal(SessionTransportState.Degraded, lifecycle.State);
        lifecycle.BeginReconnect();
        lifecycle.BeginConnect();
        // A failed reconnect leaves it degraded again, ready for the next attempt.
        lifecycle.Fault();
        Assert.Equal(SessionTransportState.Degraded, lifecycle.State);
    }

    [Fact]
    public void InvalidMovesThrowAndLeaveTheState()
    {
        using var lifecycle = new SessionTransportLifecycle(new CountingState());

        Assert.Throws<InvalidOperationException>(() => lifecycle.MarkAuthenticated());
        Assert.Throws<InvalidOperationException>(() => lifecycle.MarkConnected());
        Assert.Throws<InvalidOperationException>(() => lifecycle.CompleteClose(SessionTransportTerminalReason.LocalClose));
        Assert.Equal(SessionTransportState.Disconnected, lifecycle.State);
    }

    [Fact]
    public void ClearRunsOnCloseAndDisposeOnly()
    {
        var state = new CountingState();
        var lifecycle = new SessionTransportLifecycle(state);
        lifecycle.BeginConnect();
        lifecycle.Fault();
        lifecycle.BeginClose();
        lifecycle.Fault();
        Assert.Equal((SessionTransportState.Closing, 0), (lifecycle.State, state.Clears));

        lifecycle.CompleteClose(SessionTransportTerminalReason.LocalClose);
        Assert.Equal((SessionTransportState.Closed, 1), (lifecycle.State, state.Clears));
        Assert.Throws<InvalidOperationException>(() => lifecycle.BeginClose());

        lifecycle.Dispose();
        lifecycle.Dispose();
        Assert.Equal((SessionTransportState.Terminated, 2), (lifecycle.State, state.Clears));
    }

    [Theory]
    [InlineData(0, 500)]
    [InlineData(1, 1000)]
    [InlineData(5, 16000)]
    [InlineData(6, 30000)]
    [InlineData(int.MaxValue, 30000)]
    public void ReconnectDelayDoublesUpToThirtySeconds(int attempt, int milliseconds) =>
        Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), TransportReconnectPolicy.GetDelay(attempt));

    private sealed class CountingState : ITransportEphemeralState
    {
        public int Clears { get; private set; }

        public void Clear() => Clears++;
    }

    private sealed class CountingTicketClient : IRelayTicketClient
    {
        public int Calls { get; private set; }

        public Task<RelayTicketLease> AcquireAsync(RegisteredDeviceIdentity participant, Guid requestId, RelayEndpoint relayEndpoint, CancellationToken cancellationToken)
        {
            Calls++;
            throw new InvalidOperationException("No ticket is issued in this test.");
        }
    }
}
