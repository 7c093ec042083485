/*
 * Immutable record pairing a device id string with a registration timestamp.
 */
namespace DorreDor.Contracts.Devices;

public sealed record RegisterDeviceResponse(
    string DeviceId,
    DateTimeOffset RegisteredAtUtc);
