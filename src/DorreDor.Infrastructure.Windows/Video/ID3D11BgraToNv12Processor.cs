using DorreDor.Application.Capture;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Video;

internal interface ID3D11BgraToNv12ProcessorFactory
{
    ID3D11BgraToNv12Processor Create(ID3D11Device device);
}

/// <summary>
/// Converts a captured BGRA texture into an NV12 texture on the GPU. Both textures must belong to
/// the device the processor was created for.
/// </summary>
internal interface ID3D11BgraToNv12Processor : IDisposable
{
    void Convert(
        ID3D11Texture2D sourceTexture,
        ID3D11Texture2D destinationTexture,
        ScreenFrameMetadata metadata);
}
