using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using DorreDor.Application.Transport;
using DorreDor.Infrastructure.Networking.Transport;

namespace DorreDor.Infrastructure.Networking.Bootstrap;

/// <summary>
/// Registers the control-plane ticket client and the relay transport.
/// </summary>
public static class NetworkingInfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Windows only, as the QUIC transport it registers is.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IServiceCollection AddDorreDorNetworkingInfrastructure(
        this IServiceCollection services,
        Uri controlPlane)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(controlPlane);
        // The ticket client signs relative paths, so the control plane's address is the client's
        // base address.
        services.AddHttpClient<IRelayTicketClient, HttpRelayTicketClient>(client => client.BaseAddress = controlPlane);
        services.AddSingleton<ITransportDelay, SystemTransportDelay>();
        // Transient: each session gets its own transport, whose lifecycle is not shared.
        services.AddTransient<ISessionTransport, QuicSessionTransport>();

        return services;
    }
}
