/*
 * Record pairing a session request and participant device with connection epoch, expiry and
 * participant identities.
 */
namespace DorreDor.Contracts.Transport;

public sealed record RelayTicketValidationResponse(
    Guid SessionRequestId,
    string ParticipantDeviceId,
    long ConnectionEpoch,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<RelayPeerIdentityDescriptor> Participants);
