using System.Security.Cryptography;
using System.Text.Json;
using DorreDor.Application.Devices;

namespace DorreDor.Infrastructure.Windows.Devices;

/// <summary>
/// Keeps the registered identity in one file under the user's local application data, encrypted
/// with DPAPI for the current user, so the private key is unreadable to other accounts.
/// </summary>
internal sealed class DpapiDeviceIdentityStore : IDeviceIdentityStore
{
    private readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreDor", "device-identity.bin");

    public RegisteredDeviceIdentity? Load()
    {
        if (!File.Exists(path)) return null;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<RegisteredDeviceIdentity>(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(RegisteredDeviceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var plain = JsonSerializer.SerializeToUtf8Bytes(identity);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
