using DorreDor.Application.Capture;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Video;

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
        ScreenFrameMetadata metadata,
        out D3D11Nv12TexturePool.PooledNv12Frame? frame);
}
