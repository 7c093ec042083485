using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

public interface IMediaFoundationH264DecoderNative : IDisposable
{
    /// <summary>
    /// Decodes one encoded payload. The expected size is supplied by the caller.
    /// </summary>
    DecodedVideoFrame? Decode(
        ReadOnlySpan<byte> payload,
        long timestampTicks,
        int expectedWidth,
        int expectedHeight);
}
