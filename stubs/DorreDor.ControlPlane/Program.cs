// Stand-in for the DorreDor control plane server, which is not part of this repository. It serves
// only the two endpoints the client calls, and does their work for real, in memory: it registers
// devices under new ids and issues relay tickets to requests signed with a registered key.
// Start it with: dotnet run --project stubs/DorreDor.ControlPlane -- --urls http://127.0.0.1:5080
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DorreDor.Contracts;
using DorreDor.Contracts.Devices;
using DorreDor.Contracts.Transport;
using DorreDor.Domain.Devices;

var serverVersion = new ProtocolVersion(1, 0);
var clockSkew = TimeSpan.FromMinutes(5);
var ticketLifetime = TimeSpan.FromMinutes(5);
// Device id to its public identity key (base64 SubjectPublicKeyInfo).
var devices = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
// Session request id to the last connection epoch issued for it.
var epochs = new ConcurrentDictionary<Guid, long>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/devices", (RegisterDeviceRequest request) =>
{
    if (!serverVersion.IsCompatibleWith(request.ProtocolVersion))
        return Results.Problem($"Protocol {request.ProtocolVersion.Major}.{request.ProtocolVersion.Minor} is not supported.", statusCode: StatusCodes.Status400BadRequest);
    if (!TryImportPublicKey(request.PublicIdentityKey, out var key))
        return Results.Problem("The public identity key is not a P-256 SubjectPublicKeyInfo.", statusCode: StatusCodes.Status400BadRequest);
    key.Dispose();

    DeviceId deviceId;
    do
    {
        var groups = RandomNumberGenerator.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 12);
        deviceId = new DeviceId($"R1-{new string(groups, 0, 4)}-{new string(groups, 4, 4)}-{new string(groups, 8, 4)}");
    }
    while (!devices.TryAdd(deviceId.Value, request.PublicIdentityKey));

    return Results.Ok(new RegisterDeviceResponse(deviceId.Value, DateTimeOffset.UtcNow));
});

app.MapPost("/v1/sessions/{requestId:guid}/relay-ticket", (Guid requestId, HttpRequest request) =>
{
    var deviceId = request.Headers["X-DorreDor-Device-Id"].ToString();
    if (!devices.TryGetValue(deviceId, out var publicKey)) return Results.NotFound();
    if (!IsSignedBy(request, publicKey)) return Results.Unauthorized();

    var epoch = epochs.AddOrUpdate(requestId, 1, (_, last) => last + 1);
    var ticket = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    return Results.Ok(new RelayConnectionTicketResponse(ticket, requestId, deviceId, epoch, DateTimeOffset.UtcNow + ticketLifetime));
});

app.Run();

// The client signs "METHOD\npath\ntimestamp" with ECDSA P-256 over SHA-256; the timestamp, in Unix
// seconds, must be within five minutes of this clock.
bool IsSignedBy(HttpRequest request, string publicKey)
{
    var timestamp = request.Headers["X-DorreDor-Timestamp"].ToString();
    if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
        || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > clockSkew.TotalSeconds)
        return false;

    Span<byte> signature = stackalloc byte[256];
    if (!Convert.TryFromBase64String(request.Headers["X-DorreDor-Signature"].ToString(), signature, out var length)
        || !TryImportPublicKey(publicKey, out var key))
        return false;

    using (key)
    {
        var signed = Encoding.UTF8.GetBytes($"{request.Method}\n{request.Path}\n{timestamp}");
        return key.VerifyData(signed, signature[..length], HashAlgorithmName.SHA256);
    }
}

static bool TryImportPublicKey(string? publicKey, out ECDsa key)
{
    key = ECDsa.Create();
    try
    {
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ""), out _);
        if (key.KeySize == 256) return true;
    }
    catch (Exception exception) when (exception is FormatException or CryptographicException)
    {
    }

    key.Dispose();
    return false;
}
