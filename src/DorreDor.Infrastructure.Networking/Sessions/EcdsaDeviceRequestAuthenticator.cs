using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DorreDor.Application.Devices;

namespace DorreDor.Infrastructure.Networking.Sessions;

/// <summary>
/// Signs a control-plane request with the device's identity key. The signature covers the method,
/// the path and the timestamp, so the control plane can refuse a request replayed on another
/// endpoint or outside its clock window.
/// </summary>
public static class EcdsaDeviceRequestAuthenticator
{
    public const string DeviceIdHeader = "X-DorreDor-Device-Id";
    public const string TimestampHeader = "X-DorreDor-Timestamp";
    public const string SignatureHeader = "X-DorreDor-Signature";

    public static void Apply(HttpRequestMessage request, RegisteredDeviceIdentity identity, string path)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(identity.Key.PrivateKey, out _);
        // One field a line, in this order; the control plane rebuilds the same bytes to verify.
        var signed = Encoding.UTF8.GetBytes($"{request.Method.Method}\n{path}\n{timestamp}");
        request.Headers.Add(DeviceIdHeader, identity.DeviceId);
        request.Headers.Add(TimestampHeader, timestamp);
        request.Headers.Add(SignatureHeader, Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256)));
    }
}
