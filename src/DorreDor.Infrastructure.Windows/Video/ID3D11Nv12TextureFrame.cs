using DorreDor.Application.Video;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// NV12 frame that exposes its underlying Direct3D 11 texture for encoding.
/// </summary>
internal interface ID3D11Nv12TextureFrame : IGpuNv12Frame
{
    ID3D11Texture2D NativeTexture { get; }
}
