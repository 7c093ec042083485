/*
 * Screens an H.264 payload and the expected dimensions, passes valid payloads to the native
 * decoder, and checks the size of the returned frame; disposal releases the native decoder only
 * once.
 */
using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

public sealed class MediaFoundationH264VideoDecoder : IH264VideoDecoder
{
    /// <summary>
    /// Payloads that are empty or larger than 16 MiB (16,777,216 bytes) return a null result and
    /// are not decoded.
    /// </summary>
    private const int MaximumPayloadBytes = 16 * 1024 * 1024;
    private readonly IMediaFoundationH264DecoderNative native;
    private int disposed;

    public MediaFoundationH264VideoDecoder(IMediaFoundationH264DecoderNative native)
    {
        this.native = native ?? throw new ArgumentNullException(nameof(native));
    }

    public ValueTask<DecodedVideoFrame?> DecodeAsync(
        ReadOnlyMemory<byte> payload,
        long timestampTicks,
        int expectedWidth,
        int expectedHeight,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        if (payload.IsEmpty || payload.Length > MaximumPayloadBytes)
        {
            return ValueTask.FromResult<DecodedVideoFrame?>(null);
        }
        if (expectedWidth <= 0 || expectedHeight <= 0)
        {
            throw new InvalidDataException("The decoder requires authenticated video dimensions.");
        }

        // Decoding runs synchronously on the caller's thread, so the returned ValueTask is already
        // complete. A null native result passes through unchanged.
        var result = native.Decode(payload.Span, timestampTicks, expectedWidth, expectedHeight);
        if (result is not null && (result.Width <= 0 || result.Height <= 0))
        {
            throw new InvalidDataException("The decoder returned an invalid frame.");
        }
        return ValueTask.FromResult(result);
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            native.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
