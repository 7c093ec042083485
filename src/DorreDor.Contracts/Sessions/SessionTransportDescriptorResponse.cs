/*
 * Immutable record tying a request id to participant and peer device ids, the peer's identity key,
 * a connection epoch, an expiry time and a relay URI.
 */
namespace DorreDor.Contracts.Sessions;

public sealed record SessionTransportDescriptorResponse(
    Guid RequestId,
    string ParticipantDeviceId,
    string PeerDeviceId,
    string PeerPublicIdentityKey,
    long ConnectionEpoch,
    DateTimeOffset ExpiresAtUtc,
    Uri RelayEndpoint);
