// The one short example: composes DorreDor's real classes, lists the H.264 encoders, creates a
// device identity, registers it at the control plane given as the argument and acquires a relay
// ticket for a new session request.
using System.Net.Http.Json;
using DorreDor.Application.Capture;
using DorreDor.Application.Devices;
using DorreDor.Application.Transport;
using DorreDor.Application.Video;
using DorreDor.Contracts;
using DorreDor.Contracts.Devices;
using DorreDor.Infrastructure.Networking.Bootstrap;
using DorreDor.Infrastructure.Windows.Bootstrap;
using Microsoft.Extensions.DependencyInjection;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var controlPlane) || controlPlane.Scheme is not ("http" or "https"))
{
    Console.Error.WriteLine("usage: DorreDor.Example <control-plane-url>    for example http://127.0.0.1:5080");
    return 2;
}

var services = new ServiceCollection()
    // The composition root owns the handoff between capture and encoding.
    .AddSingleton<LatestFrameHandoff>()
    .AddDorreDorWindowsInfrastructure()
    .AddDorreDorNetworkingInfrastructure(controlPlane);
await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

var encoders = await provider.GetRequiredService<IEncoderCapabilityProbe>().ProbeAsync(CancellationToken.None);
Console.WriteLine($"Hardware H.264 encoders: {encoders.Count}");
foreach (var encoder in encoders)
{
    Console.WriteLine($"  {encoder.MftClsid} up to {encoder.MaximumWidth}x{encoder.MaximumHeight}");
}

var key = provider.GetRequiredService<IDeviceIdentityFactory>().Create();
using var controlPlaneClient = new HttpClient { BaseAddress = controlPlane };
using var registration = await controlPlaneClient.PostAsJsonAsync(
    "/v1/devices",
    new RegisterDeviceRequest(Guid.NewGuid(), key.PublicIdentityKey, Environment.MachineName, new ProtocolVersion(1, 0)));
registration.EnsureSuccessStatusCode();
var device = await registration.Content.ReadFromJsonAsync<RegisterDeviceResponse>()
    ?? throw new InvalidDataException("The control plane returned an empty registration.");
Console.WriteLine($"Device id: {device.DeviceId}");

// No relay is contacted here: the ticket only needs the relay's absolute address, and the control
// plane's stands in for it.
using var ticket = await provider.GetRequiredService<IRelayTicketClient>().AcquireAsync(
    new RegisteredDeviceIdentity(device.DeviceId, key),
    Guid.NewGuid(),
    new RelayEndpoint(controlPlane),
    CancellationToken.None);
Console.WriteLine($"Relay ticket: epoch {ticket.ConnectionEpoch}, expires {ticket.ExpiresAtUtc:u}");
return 0;
