using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Bootstrap;
using DorreDor.Infrastructure.Windows.Video;
using Microsoft.Extensions.DependencyInjection;

namespace DorreDor.Tests;

public sealed class WindowsCompositionTests
{
    [Fact]
    public async Task EveryRegistrationResolvesAndTheProbeFindsNoEncoderHere()
    {
        var services = new ServiceCollection().AddSingleton<LatestFrameHandoff>().AddDorreDorWindowsInfrastructure();
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });

        var probe = provider.GetRequiredService<IEncoderCapabilityProbe>();

        // The Media Foundation stand-in registers no transforms.
        Assert.Empty(await probe.ProbeAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ProbeKeepsOnlyHardwareD3D11AwareEncodersInSourceOrder()
    {
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        var probe = new HardwareH264CapabilityProbe(new FixedDescriptors(
            new MediaFoundationMftDescriptor(VideoCodec.H264, true, false, 0, 0, Guid.NewGuid()),
            new MediaFoundationMftDescriptor(VideoCodec.H264, true, true, 4096, 2304, first),
            new MediaFoundationMftDescriptor(VideoCodec.H264, false, true, 0, 0, Guid.NewGuid()),
            new MediaFoundationMftDescriptor(VideoCodec.H264, true, true, 1920, 1080, second)));

        var capabilities = await probe.ProbeAsync(CancellationToken.None);

        Assert.Equal(
            [new VideoEncoderCapabilities(VideoCodec.H264, true, 4096, 2304, first), new VideoEncoderCapabilities(VideoCodec.H264, true, 1920, 1080, second)],
            capabilities);
    }

    private sealed class FixedDescriptors(params MediaFoundationMftDescriptor[] descriptors) : IMediaFoundationMftDescriptorSource
    {
        public ValueTask<IReadOnlyList<MediaFoundationMftDescriptor>> EnumerateAsync(CancellationToken cancellationToken) =>
            ValueTask.FromResult<IReadOnlyList<MediaFoundationMftDescriptor>>(descriptors);
    }
}
