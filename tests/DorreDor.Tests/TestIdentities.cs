using System.Security.Cryptography;
using DorreDor.Application.Devices;

namespace DorreDor.Tests;

internal static class TestIdentities
{
    public static RegisteredDeviceIdentity Create(string deviceId)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new RegisteredDeviceIdentity(deviceId,
            new DeviceIdentityKey(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), key.ExportPkcs8PrivateKey()));
    }
}
