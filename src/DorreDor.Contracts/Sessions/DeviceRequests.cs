/*
 * Positional records carry device session data between caller and service: peer identity keys, a
 * new session request, its state and expiry, pending lists, an accept flag and the issued token,
 * with RequestId as the shared link.
 */
namespace DorreDor.Contracts.Sessions;

public sealed record PeerIdentityResponse(Guid RequestId, string DeviceId, string PublicIdentityKey);

public sealed record CreateSessionRequest(string RequesterDeviceId, string TargetDeviceId, string RequesterDisplayName);

/// <summary>
/// State is plain text rather than an enum, so readers must compare strings.
/// </summary>
public sealed record SessionRequestResponse(
    Guid RequestId,
    string RequesterDeviceId,
    string TargetDeviceId,
    string State,
    DateTimeOffset ExpiresAtUtc);

public sealed record PendingSessionRequestsResponse(IReadOnlyList<SessionRequestResponse> Requests);

public sealed record ResolveSessionRequest(bool Accepted);

public sealed record SessionTokenResponse(
    string Token,
    Guid RequestId,
    string ParticipantDeviceId,
    DateTimeOffset ExpiresAtUtc);
