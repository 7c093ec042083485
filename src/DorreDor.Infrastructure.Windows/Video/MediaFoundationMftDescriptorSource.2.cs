using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

public interface IMediaFoundationMftDescriptorSource
{
    /// <summary>
    /// Lists the available transforms asynchronously, with cancellation support.
    /// </summary>
    ValueTask<IReadOnlyList<MediaFoundationMftDescriptor>> EnumerateAsync(
        CancellationToken cancellationToken);
}

internal interface INv12TexturePoolFactory
{
    INv12TexturePool Create(ID3D11Device device);
}

internal interface INv12TexturePool : IDisposable
{
    /// <summary>
    /// Returns false when no pooled NV12 texture can be handed out for these metadata.
    /// </summary>
    bool TryAcquire(
        DorreDor.Application.Capture.ScreenFrameMetadata metadata,
        out D3D11Nv12TexturePool.PooledNv12Frame? frame);
}
