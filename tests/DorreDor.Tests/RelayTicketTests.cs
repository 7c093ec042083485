using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using DorreDor.Application.Transport;
using DorreDor.Contracts.Transport;
using DorreDor.Infrastructure.Networking.Sessions;
using DorreDor.Infrastructure.Networking.Transport;

namespace DorreDor.Tests;

public sealed class RelayTicketTests
{
    private static readonly Guid RequestId = Guid.NewGuid();
    private static readonly RelayEndpoint Relay = new(new Uri("https://relay.invalid:4433"));
    private readonly Application.Devices.RegisteredDeviceIdentity participant = TestIdentities.Create("R1-AB12-CD34-EF56");

    [Fact]
    public async Task AcquiresASignedTicket()
    {
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        var handler = new ControlPlaneHandler(new RelayConnectionTicketResponse("ticket-1", RequestId, participant.DeviceId, 3, expires));
        var client = new HttpRelayTicketClient(new HttpClient(handler) { BaseAddress = new Uri("http://control.invalid") });

        using var lease = await client.AcquireAsync(participant, RequestId, Relay, CancellationToken.None);

        Assert.Equal("ticket-1"u8.ToArray(), lease.Ticket.Value.ToArray());
        Assert.Equal((3L, expires), (lease.ConnectionEpoch, lease.ExpiresAtUtc));
        var request = handler.Request!;
        var path = $"/v1/sessions/{RequestId:D}/relay-ticket";
        Assert.Equal((HttpMethod.Post, path), (request.Method, request.RequestUri!.AbsolutePath));
        Assert.Equal(participant.DeviceId, request.Headers.GetValues(EcdsaDeviceRequestAuthenticator.DeviceIdHeader).Single());
        var timestamp = request.Headers.GetValues(EcdsaDeviceRequestAuthenticator.TimestampHeader).Single();
        var signature = Convert.FromBase64String(request.Headers.GetValues(EcdsaDeviceRequestAuthenticator.SignatureHeader).Single());
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(participant.Key.PublicIdentityKey), out _);
        Assert.True(publicKey.VerifyData(Encoding.UTF8.GetBytes($"POST\n{path}\n{timestamp}"), signature, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData("session")]
    [InlineData("device")]
    [InlineData("epoch")]
    [InlineData("expiry")]
    [InlineData("ticket")]
    public async Task RefusesATicketThatDoesNotMatch(string mismatch)
    {
        var response = new RelayConnectionTicketResponse(
            mismatch == "ticket" ? " " : "ticket-1",
            mismatch == "session" ? Guid.NewGuid() : RequestId,
            mismatch == "device" ? "R1-ZZ99-YY88-XX77" : participant.DeviceId,
            mismatch == "epoch" ? 0 : 1,
            DateTimeOffset.UtcNow.AddMinutes(mismatch == "expiry" ? -1 : 5));
        var client = new HttpRelayTicketClient(new HttpClient(new ControlPlaneHandler(response)) { BaseAddress = new Uri("http://control.invalid") });

        await Assert.ThrowsAsync<InvalidDataException>(() => client.AcquireAsync(participant, RequestId, Relay, CancellationToken.None));
    }

    [Fact]
    public async Task AControlPlaneRefusalFails()
    {
        var client = new HttpRelayTicketClient(new HttpClient(new ControlPlaneHandler(null)) { BaseAddress = new Uri("http://control.invalid") });

        await Assert.ThrowsAsync<HttpRequestException>(() => client.AcquireAsync(participant, RequestId, Relay, CancellationToken.None));
    }

    /// <summary>
    /// Answers every request with the given ticket, or 401 without one, and keeps the request.
    /// </summary>
    private sealed class ControlPlaneHandler(RelayConnectionTicketResponse? response) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(response is null
                ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(response) });
        }
    }
}
