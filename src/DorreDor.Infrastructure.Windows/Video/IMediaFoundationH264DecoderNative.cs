using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

public interface IMediaFoundationH264DecoderNative : IDisposable
{
    /// <summary>
    /// Decodes one encoded payload. The expected size is supplied by the caller.
    /// </summary>
    DorreDor.Application.Video.DecodedVideoFrame? Decode(
        ReadOnlySpan<byte> payload,
        long timestampTicks,
        int expectedWidth,
        int expectedHeight);
}
