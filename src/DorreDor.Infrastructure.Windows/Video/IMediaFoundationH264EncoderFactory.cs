using DorreDor.Application.Video;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

public interface IMediaFoundationH264EncoderFactory
{
    IFrameEncoder Create(
        VideoEncoderCapabilities capabilities,
        H264EncoderOptions options);
}

public interface IMediaFoundationH264EncoderNativeFactory
{
    /// <summary>
    /// The encoder is bound to the given device, which must be the one that produced the input
    /// textures.
    /// </summary>
    IMediaFoundationH264EncoderNative Create(
        VideoEncoderCapabilities capabilities,
        H264EncoderOptions options,
        ID3D11Device device);
}

public interface IMediaFoundationH264EncoderNative : IDisposable
{
    /// <summary>
    /// Returns a list because one input sample may yield zero or several encoded frames.
    /// </summary>
    IReadOnlyList<EncodedVideoFrame> Encode(
        IMFSample sample);
}
