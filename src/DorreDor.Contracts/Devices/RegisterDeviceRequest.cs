/*
 * Immutable record holding an installation id, public identity key, display name and protocol
 * version.
 */
namespace DorreDor.Contracts.Devices;

public sealed record RegisterDeviceRequest(
    Guid InstallationId,
    string PublicIdentityKey,
    string DisplayName,
    ProtocolVersion ProtocolVersion);
