using Microsoft.Extensions.DependencyInjection;
using DorreDor.Application.Capture;
using DorreDor.Application.Devices;
using DorreDor.Application.Input;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;
using DorreDor.Infrastructure.Windows.Devices;
using DorreDor.Infrastructure.Windows.Video;
using DorreDor.Infrastructure.Windows.Input;

namespace DorreDor.Infrastructure.Windows.Bootstrap;

/// <summary>
/// Registers the Windows implementations of the application's capture, video, identity and input
/// services.
/// </summary>
public static class WindowsInfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddDorreDorWindowsInfrastructure(
        this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<IDeviceIdentityFactory, EcdsaDeviceIdentityFactory>();
        services.AddSingleton<IDeviceIdentityStore, DpapiDeviceIdentityStore>();
        // The composite source is the only IScreenCaptureSource registered here.
        services.AddSingleton<IScreenCaptureSource, CompositeScreenCaptureSource>();
        services.AddSingleton<IDirect3D11DeviceLeaseFactory, Direct3D11WinRtDeviceFactory>();
        services.AddSingleton<IDirect3D11DeviceProvider, Direct3D11DeviceProvider>();
        // Shared singletons, so every component uses one Media Foundation lifetime and one
        // diagnostics sink.
        services.AddSingleton<MediaFoundationLifetime>();
        services.AddSingleton<AsyncEncoderDiagnostics>();
        services.AddSingleton<IMediaFoundationMftDescriptorSource,
            MediaFoundationMftDescriptorSource>();
        services.AddSingleton<IEncoderCapabilityProbe, HardwareH264CapabilityProbe>();
        services.AddSingleton<IMediaFoundationTransformAttributesProvider,
            MediaFoundationTransformAttributesAbi>();
        services.AddSingleton<MediaFoundationTransformModeConfigurator>();
        // Built by a factory lambda so the constructor arguments are chosen explicitly rather than
        // by container resolution.
        services.AddSingleton<IMediaFoundationH264EncoderNativeFactory>(provider =>
            new MediaFoundationH264EncoderNativeFactory(
                provider.GetRequiredService<MediaFoundationLifetime>(),
                provider.GetRequiredService<MediaFoundationTransformModeConfigurator>(),
                provider.GetRequiredService<AsyncEncoderDiagnostics>()));
        services.AddSingleton<IMediaFoundationH264EncoderFactory,
            MediaFoundationH264EncoderFactory>();
        services.AddSingleton<ID3D11BgraToNv12ProcessorFactory,
            D3D11VideoProcessorBgraToNv12ProcessorFactory>();
        services.AddSingleton<INv12TexturePoolFactory,
            D3D11Nv12TexturePoolFactory>();
        // Uses the same device provider as capture, so conversion and capture share one device
        // source.
        services.AddSingleton<IGpuBgraToNv12Converter>(provider =>
            new D3D11VideoProcessorBgraToNv12Converter(
                provider.GetRequiredService<IDirect3D11DeviceProvider>(),
                provider.GetRequiredService<ID3D11BgraToNv12ProcessorFactory>(),
                provider.GetRequiredService<INv12TexturePoolFactory>(),
                provider.GetRequiredService<AsyncEncoderDiagnostics>()));
        services.AddSingleton<IMediaFoundationGpuSampleNativeFactory,
            MediaFoundationGpuSampleNativeFactory>();
        services.AddSingleton<IMediaFoundationGpuSampleAdapter>(provider =>
            new MediaFoundationGpuSampleAdapter(
                provider.GetRequiredService<IMediaFoundationGpuSampleNativeFactory>(),
                provider.GetRequiredService<AsyncEncoderDiagnostics>()));
        // Decoders are transient: each resolve gets its own native decoder, whose state is not
        // shared.
        services.AddTransient<IMediaFoundationH264DecoderNative,
            MediaFoundationH264DecoderNative>();
        services.AddTransient<IH264VideoDecoder,
            MediaFoundationH264VideoDecoder>();
        // Singleton, so one injector serves all remote input.
        services.AddSingleton<IRemoteInputInjector, WindowsRemoteInputInjector>();

        return services;
    }
}
