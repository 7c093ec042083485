using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Video;

namespace DorreDor.Tests;

public sealed class DecodingTests
{
    private readonly NativeDecoder native = new();

    [Fact]
    public async Task DecodesThroughTheNativeDecoder()
    {
        native.Result = new DecodedVideoFrame(2, 2, 42, new byte[16]);
        await using var decoder = new MediaFoundationH264VideoDecoder(native);

        Assert.Same(native.Result, await decoder.DecodeAsync(new byte[] { 0, 0, 1, 0x65 }, 42, 2, 2, CancellationToken.None));
        Assert.Equal(1, native.Calls);
    }

    [Fact]
    public async Task DropsEmptyAndOversizedPayloadsUndecoded()
    {
        await using var decoder = new MediaFoundationH264VideoDecoder(native);

        Assert.Null(await decoder.DecodeAsync(ReadOnlyMemory<byte>.Empty, 1, 0, 0, CancellationToken.None));
        Assert.Null(await decoder.DecodeAsync(new byte[16 * 1024 * 1024 + 1], 1, 0, 0, CancellationToken.None));
        Assert.Equal(0, native.Calls);
    }

    [Fact]
    public async Task RefusesMissingDimensionsAndAnInvalidNativeFrame()
    {
        await using var decoder = new MediaFoundationH264VideoDecoder(native);
        await Assert.ThrowsAsync<InvalidDataException>(() => decoder.DecodeAsync(new byte[] { 1 }, 1, 0, 1080, CancellationToken.None).AsTask());

        native.Result = new DecodedVideoFrame(0, 1080, 1, []);
        await Assert.ThrowsAsync<InvalidDataException>(() => decoder.DecodeAsync(new byte[] { 1 }, 1, 1920, 1080, CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task DisposesTheNativeDecoderOnce()
    {
        var decoder = new MediaFoundationH264VideoDecoder(native);

        await decoder.DisposeAsync();
        await decoder.DisposeAsync();

        Assert.Equal(1, native.Disposals);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => decoder.DecodeAsync(new byte[] { 1 }, 1, 2, 2, CancellationToken.None).AsTask());
    }

    private sealed class NativeDecoder : IMediaFoundationH264DecoderNative
    {
        public DecodedVideoFrame? Result { get; set; }

        public int Calls { get; private set; }

        public int Disposals { get; private set; }

        public DecodedVideoFrame? Decode(ReadOnlySpan<byte> payload, long timestampTicks, int expectedWidth, int expectedHeight)
        {
            Calls++;
            return Result;
        }

        public void Dispose() => Disposals++;
    }
}
