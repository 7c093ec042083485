using DorreDor.Application.Capture;

namespace DorreDor.Application.Video;

public enum VideoCodec
{
    H264
}

/// <summary>
/// A captured frame. Disposing it releases what backs it.
/// </summary>
public interface ICapturedFrame : IDisposable
{
    ScreenFrameMetadata Metadata { get; }
}

/// <summary>
/// A frame already converted to NV12 on the GPU, ready for the encoder.
/// </summary>
public interface IGpuNv12Frame : ICapturedFrame
{
}

public interface IGpuBgraToNv12Converter : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no output texture is free; the frame is then dropped.
    /// </summary>
    ValueTask<IGpuNv12Frame?> ConvertAsync(ICapturedFrame frame, CancellationToken cancellationToken);
}

public sealed record VideoEncoderCapabilities(
    VideoCodec Codec,
    bool HardwareAccelerated,
    int MaximumWidth,
    int MaximumHeight,
    Guid? MftClsid);

public interface IEncoderCapabilityProbe
{
    ValueTask<IReadOnlyList<VideoEncoderCapabilities>> ProbeAsync(CancellationToken cancellationToken);
}

public enum EncoderStreamState
{
    Configured,
    Running,
    Faulted,
    Closed
}

public sealed record EncodedVideoFrame(
    VideoCodec Codec,
    long TimestampTicks,
    bool IsKeyFrame,
    byte[] Payload,
    int Width,
    int Height);

public interface IFrameEncoder : IAsyncDisposable
{
    VideoEncoderCapabilities Capabilities { get; }

    EncoderStreamState State { get; }

    ValueTask<IReadOnlyList<EncodedVideoFrame>> EncodeAsync(ICapturedFrame frame, CancellationToken cancellationToken);
}

public sealed record H264EncoderOptions(int Width, int Height, int FramesPerSecond, int Bitrate)
{
    /// <summary>
    /// NV12 halves the chroma planes in both axes, so the frame size must be even.
    /// </summary>
    public void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(FramesPerSecond);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Bitrate);
        if (Width % 2 != 0 || Height % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(Width), "NV12 encoding requires an even width and height.");
    }
}

public sealed record DecodedVideoFrame(int Width, int Height, long TimestampTicks, byte[] Bgra);

public interface IH264VideoDecoder : IAsyncDisposable
{
    /// <summary>
    /// Returns null when the payload yields no frame yet.
    /// </summary>
    ValueTask<DecodedVideoFrame?> DecodeAsync(
        ReadOnlyMemory<byte> payload,
        long timestampTicks,
        int expectedWidth,
        int expectedHeight,
        CancellationToken cancellationToken);
}

/// <summary>
/// A native encoding or decoding step failed; Stage names the step and HResult carries its code.
/// </summary>
public sealed class VideoEncodeException : Exception
{
    public VideoEncodeException(string stage, int hResult, Exception? inner)
        : base($"Video encoding failed during {stage} (HRESULT 0x{hResult:X8}).", inner)
    {
        Stage = stage;
        HResult = hResult;
    }

    public string Stage { get; }
}
