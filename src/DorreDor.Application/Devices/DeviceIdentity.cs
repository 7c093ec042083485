namespace DorreDor.Application.Devices;

/// <summary>
/// A P-256 identity key pair: the public key as base64 SubjectPublicKeyInfo, the form that
/// RegisterDeviceRequest carries, and the private key as PKCS#8.
/// </summary>
public sealed record DeviceIdentityKey(string PublicIdentityKey, byte[] PrivateKey);

/// <summary>
/// A device id issued by the control plane, paired with the key it was registered with.
/// </summary>
public sealed record RegisteredDeviceIdentity(string DeviceId, DeviceIdentityKey Key);

public interface IDeviceIdentityFactory
{
    DeviceIdentityKey Create();
}

public interface IDeviceIdentityStore
{
    /// <summary>
    /// Returns null when no identity has been saved yet.
    /// </summary>
    RegisteredDeviceIdentity? Load();

    void Save(RegisteredDeviceIdentity identity);
}
