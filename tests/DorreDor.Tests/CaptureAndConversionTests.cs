using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;
using DorreDor.Infrastructure.Windows.Video;
using Vortice.Direct3D11;

namespace DorreDor.Tests;

public sealed class CaptureAndConversionTests
{
    [Fact]
    public void HandoffKeepsOnlyTheNewestFrame()
    {
        var handoff = new LatestFrameHandoff();
        var older = new TrackedFrame();
        var newer = new TrackedFrame();

        handoff.Offer(older);
        handoff.Offer(newer);

        Assert.True(older.Disposed);
        Assert.True(handoff.TryTake(out var taken));
        Assert.Same(newer, taken);
        Assert.False(newer.Disposed);
        Assert.False(handoff.TryTake(out _));
    }

    [Fact]
    public void ClearingTheHandoffDisposesThePendingFrame()
    {
        var handoff = new LatestFrameHandoff();
        var frame = new TrackedFrame();
        handoff.Offer(frame);

        handoff.Clear();

        Assert.True(frame.Disposed);
        Assert.False(handoff.TryTake(out _));
    }

    [Fact]
    public void DeviceProviderSharesOneDeviceUntilTheLastLease()
    {
        var factory = new CountingLeaseFactory();
        var provider = new Direct3D11DeviceProvider(factory);

        var first = provider.Acquire();
        var second = provider.Acquire();
        first.Dispose();
        first.Dispose();
        Assert.Equal((1, 0), (factory.Created, factory.Released));

        second.Dispose();
        Assert.Equal((1, 1), (factory.Created, factory.Released));
        provider.Acquire().Dispose();
        Assert.Equal((2, 2), (factory.Created, factory.Released));
    }

    [Fact]
    public void TexturePoolHandsOutAtMostItsCapacity()
    {
        using var pool = new D3D11Nv12TexturePool((_, _) => new ID3D11Texture2D(IntPtr.Zero), 2);
        var metadata = new ScreenFrameMetadata(1920, 1080, 1);

        Assert.True(pool.TryAcquire(metadata, out var first));
        Assert.True(pool.TryAcquire(metadata, out _));
        Assert.False(pool.TryAcquire(metadata, out var none));
        Assert.Null(none);

        first!.Dispose();
        first.Dispose();
        Assert.True(pool.TryAcquire(metadata, out _));
        Assert.False(pool.TryAcquire(metadata, out _));
    }

    [Fact]
    public void RetiredGenerationIsDisposedOnlyAfterItsLastFrame()
    {
        var textures = new List<TrackedTexture>();
        var pool = new D3D11Nv12TexturePool((_, _) =>
        {
            var texture = new TrackedTexture();
            textures.Add(texture);
            return texture;
        }, 1);
        Assert.True(pool.TryAcquire(new ScreenFrameMetadata(1280, 720, 1), out var held));

        // A size change retires the 1280x720 generation while its only frame is still held.
        Assert.True(pool.TryAcquire(new ScreenFrameMetadata(1920, 1080, 2), out var resized));
        Assert.Equal(1920, resized!.Metadata.Width);
        Assert.False(textures[0].WasDisposed);

        held!.Dispose();
        Assert.True(textures[0].WasDisposed);

        pool.Dispose();
        Assert.False(textures[1].WasDisposed);
        resized.Dispose();
        Assert.True(textures[1].WasDisposed);
    }

    [Fact]
    public void FailedResizeLeavesTheRetiredGenerationUnserved()
    {
        var textures = new List<TrackedTexture>();
        var pool = new D3D11Nv12TexturePool((width, _) =>
        {
            // The first resize fails, as on a lost device.
            if (width == 1920 && textures.Count == 1) throw new InvalidOperationException("device lost");
            var texture = new TrackedTexture();
            textures.Add(texture);
            return texture;
        }, 1);
        Assert.True(pool.TryAcquire(new ScreenFrameMetadata(1280, 720, 1), out var first));
        first!.Dispose();

        Assert.Throws<InvalidOperationException>(() => pool.TryAcquire(new ScreenFrameMetadata(1920, 1080, 2), out _));

        Assert.True(pool.TryAcquire(new ScreenFrameMetadata(1280, 720, 3), out var again));
        Assert.Same(textures[1], again!.NativeTexture);
        Assert.True(textures[0].WasDisposed);
    }

    /// <summary>
    /// A texture over a dummy pointer that records its release instead of calling into COM.
    /// </summary>
    private sealed class TrackedTexture() : ID3D11Texture2D(1)
    {
        public bool WasDisposed { get; private set; }

        protected override void DisposeCore(IntPtr nativePointer, bool disposing) => WasDisposed = true;
    }

    private sealed class TrackedFrame : ICapturedFrame
    {
        public bool Disposed { get; private set; }

        public ScreenFrameMetadata Metadata { get; } = new(1920, 1080, 1);

        public void Dispose() => Disposed = true;
    }

    private sealed class CountingLeaseFactory : IDirect3D11DeviceLeaseFactory
    {
        public int Created { get; private set; }

        public int Released { get; private set; }

        public IDirect3D11DeviceLease Create()
        {
            Created++;
            return new Lease(this);
        }

        private sealed class Lease(CountingLeaseFactory factory) : IDirect3D11DeviceLease
        {
            public ID3D11Device NativeDevice => throw new NotSupportedException();

            public global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice Direct3DDevice => throw new NotSupportedException();

            public void Dispose() => factory.Released++;
        }
    }
}
