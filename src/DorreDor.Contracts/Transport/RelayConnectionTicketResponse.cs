/*
 * Carries an issued relay ticket with its session, device, epoch and expiry.
 */
namespace DorreDor.Contracts.Transport;

public sealed record RelayConnectionTicketResponse(
    string Ticket, Guid SessionRequestId, string ParticipantDeviceId,
    long ConnectionEpoch, DateTimeOffset ExpiresAtUtc);
