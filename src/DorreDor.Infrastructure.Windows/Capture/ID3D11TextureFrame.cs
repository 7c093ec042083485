using DorreDor.Application.Video;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// Captured frame backed by a GPU texture. Disposing it ends access to the texture.
/// </summary>
internal interface ID3D11TextureFrame : ICapturedFrame, IDisposable
{
    ID3D11Texture2D AcquireTexture();
}
