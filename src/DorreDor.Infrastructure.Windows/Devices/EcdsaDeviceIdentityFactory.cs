using System.Security.Cryptography;
using DorreDor.Application.Devices;

namespace DorreDor.Infrastructure.Windows.Devices;

/// <summary>
/// Makes a new P-256 identity key; the public half is what the control plane registers.
/// </summary>
internal sealed class EcdsaDeviceIdentityFactory : IDeviceIdentityFactory
{
    public DeviceIdentityKey Create()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new DeviceIdentityKey(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), key.ExportPkcs8PrivateKey());
    }
}
