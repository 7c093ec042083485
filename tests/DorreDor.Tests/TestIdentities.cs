using DorreDor.Application.Devices;
using DorreDor.Infrastructure.Windows.Devices;

namespace DorreDor.Tests;

internal static class TestIdentities
{
    public static RegisteredDeviceIdentity Create(string deviceId) =>
        new(deviceId, new EcdsaDeviceIdentityFactory().Create());
}
