/*
 * Turns descriptors from an injected Media Foundation transform source into H.264 encoder
 * capabilities. Only descriptors flagged both hardware and D3D11-aware are kept, and every result
 * is labelled H.264 whatever the descriptor's codec says.
 */
using DorreDor.Application.Video;
using System.Runtime.Versioning;

namespace DorreDor.Infrastructure.Windows.Video;

// Keep MediaFoundation metadata independent from allocation-heavy MFT enumeration native interop.
public sealed record MediaFoundationMftDescriptor(
    VideoCodec Codec, bool IsHardware, bool IsD3D11Aware, int MaximumWidth, int MaximumHeight, Guid? MftClsid = null);

// Enumerate hardware H.264 MFTs only; software encoding is not a supported fallback.
public sealed class HardwareH264CapabilityProbe(IMediaFoundationMftDescriptorSource source) : IEncoderCapabilityProbe
{
    /// <summary>
    /// Both sort keys are true for every descriptor left after the filter, and LINQ ordering is
    /// stable, so results keep the source's enumeration order.
    /// </summary>
    public async ValueTask<IReadOnlyList<VideoEncoderCapabilities>> ProbeAsync(CancellationToken cancellationToken) =>
        (await source.EnumerateAsync(cancellationToken).ConfigureAwait(false))
            .Where(descriptor => descriptor.IsHardware && descriptor.IsD3D11Aware)
            .OrderByDescending(descriptor => descriptor.IsHardware && descriptor.IsD3D11Aware)
            .ThenByDescending(descriptor => descriptor.IsHardware)
            .Select(descriptor => new VideoEncoderCapabilities(
                VideoCodec.H264, descriptor.IsHardware, descriptor.MaximumWidth, descriptor.MaximumHeight, descriptor.MftClsid))
            .ToArray();
}
