using System.Security.Cryptography;
using DorreDor.Application.Devices;

namespace DorreDor.Application.Transport;

public interface IRelayTicketClient
{
    Task<RelayTicketLease> AcquireAsync(
        RegisteredDeviceIdentity participant,
        Guid requestId,
        RelayEndpoint relayEndpoint,
        CancellationToken cancellationToken);
}

public sealed record RelayEndpoint(Uri Address);

/// <summary>
/// The relay ticket's bytes. The ticket admits its holder to the relay, so Dispose zeroes them.
/// </summary>
public sealed class SessionConnectionTicket(byte[] value) : IDisposable
{
    private readonly byte[] value = value ?? throw new ArgumentNullException(nameof(value));

    public ReadOnlyMemory<byte> Value => value;

    public void Dispose() => CryptographicOperations.ZeroMemory(value);
}

/// <summary>
/// A ticket bound to one connection epoch; disposing the lease disposes its ticket.
/// </summary>
public sealed record RelayTicketLease(
    SessionConnectionTicket Ticket,
    long ConnectionEpoch,
    DateTimeOffset ExpiresAtUtc) : IDisposable
{
    public void Dispose() => Ticket.Dispose();
}
