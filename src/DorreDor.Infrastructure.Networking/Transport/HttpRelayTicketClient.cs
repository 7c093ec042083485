/*
 * Requests a relay connection ticket from the control plane for one participant device and session
 * request, and turns the checked reply into a lease. AcquireAsync validates its arguments, signs a
 * POST with the device's credentials, and sends it through the injected HttpClient. It then reads
 * the JSON reply and rejects any whose ticket, session, device, epoch or expiry do not match what
 * was asked.
 */
using System.Net.Http.Json;
using System.Text;
using DorreDor.Application.Devices;
using DorreDor.Application.Transport;
using DorreDor.Contracts.Transport;
using DorreDor.Infrastructure.Networking.Sessions;

namespace DorreDor.Infrastructure.Networking.Transport;

internal sealed class HttpRelayTicketClient : IRelayTicketClient
{
    private readonly HttpClient _client;

    public HttpRelayTicketClient(HttpClient client)
    {
        _client = client;
    }

    public async Task<RelayTicketLease> AcquireAsync(
        RegisteredDeviceIdentity participant,
        Guid requestId,
        RelayEndpoint relayEndpoint,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(participant);
        ArgumentNullException.ThrowIfNull(relayEndpoint);
        // An empty request id or a relative relay address is rejected before any network call.
        if (requestId == Guid.Empty || !relayEndpoint.Address.IsAbsoluteUri)
        {
            throw new ArgumentOutOfRangeException(nameof(requestId));
        }

        // A relative path, so it resolves against the HttpClient's base address.
        var path = $"/v1/sessions/{requestId:D}/relay-ticket";
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        // The same path string is passed for signing.
        EcdsaDeviceRequestAuthenticator.Apply(request, participant, path);
        // ResponseHeadersRead lets the status check run before the body is read.
        using var response = await _client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content
            .ReadFromJsonAsync<RelayConnectionTicketResponse>(cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException("The control plane returned an empty relay ticket response.");
        if (string.IsNullOrWhiteSpace(payload.Ticket)
            || payload.SessionRequestId != requestId
            || !string.Equals(payload.ParticipantDeviceId, participant.DeviceId, StringComparison.Ordinal)
            || payload.ConnectionEpoch <= 0
            || payload.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException("The control plane returned an invalid relay ticket response.");
        }

        // The ticket text is carried on as its UTF-8 bytes.
        return new RelayTicketLease(
            new SessionConnectionTicket(Encoding.UTF8.GetBytes(payload.Ticket)),
            payload.ConnectionEpoch,
            payload.ExpiresAtUtc);
    }
}
