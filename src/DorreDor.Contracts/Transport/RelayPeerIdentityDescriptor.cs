/*
 * Pairs a device id with its public identity key string.
 */
namespace DorreDor.Contracts.Transport;

public sealed record RelayPeerIdentityDescriptor(string DeviceId, string PublicIdentityKey);
