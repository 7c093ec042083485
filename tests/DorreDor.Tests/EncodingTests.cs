using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;
using DorreDor.Infrastructure.Windows.Video;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace DorreDor.Tests;

public sealed class EncodingTests
{
    private readonly EventSource events = new();
    private readonly List<IDisposable> submitted = [];
    private readonly List<Exception> faults = [];
    private bool drained;

    private AsyncMftEventDriver CreateDriver() =>
        new(events, submitted.Add, () => drained, faults.Add);

    [Fact]
    public void DriverSubmitsOneInputOnNeedInputAndReleasesItOnceDrained()
    {
        using var driver = CreateDriver();
        var lease = new Lease();
        driver.SetPendingInput(lease);
        Assert.Empty(submitted);

        events.Raise(AsyncMftEventKind.NeedInput);
        Assert.Same(lease, Assert.Single(submitted));
        Assert.Throws<InvalidOperationException>(() => driver.SetPendingInput(new Lease()));

        events.Raise(AsyncMftEventKind.HaveOutput);
        Assert.False(lease.Disposed);
        drained = true;
        events.Raise(AsyncMftEventKind.HaveOutput);
        Assert.True(lease.Disposed);

        // NeedInput came first this time, so the next lease goes straight in.
        events.Raise(AsyncMftEventKind.NeedInput);
        driver.SetPendingInput(new Lease());
        Assert.Equal(2, submitted.Count);
        Assert.Equal(5, events.Armed);
    }

    [Fact]
    public void DriverFaultsOnceOnErrorAndReleasesItsLeases()
    {
        using var driver = CreateDriver();
        var lease = new Lease();
        driver.SetPendingInput(lease);
        var error = new InvalidOperationException("device lost");

        events.Raise(AsyncMftEventKind.Error, error);
        driver.StopProcessing();

        Assert.Same(error, Assert.Single(faults));
        Assert.True(lease.Disposed);
        Assert.Equal(1, events.Armed);
        Assert.Throws<InvalidOperationException>(() => driver.SetPendingInput(new Lease()));
    }

    [Fact]
    public void DriverStopsOnTerminal()
    {
        using var driver = CreateDriver();
        var lease = new Lease();
        driver.SetPendingInput(lease);

        events.Raise(AsyncMftEventKind.Terminal);

        Assert.True(lease.Disposed);
        Assert.Empty(faults);
        Assert.Equal(1, events.Armed);
        Assert.Throws<InvalidOperationException>(() => driver.SetPendingInput(new Lease()));
    }

    [Theory]
    [InlineData(1921, 1080, 30, 1)]
    [InlineData(1920, 1081, 30, 1)]
    [InlineData(0, 1080, 30, 1)]
    [InlineData(1920, -2, 30, 1)]
    [InlineData(1920, 1080, 0, 1)]
    [InlineData(1920, 1080, 30, 0)]
    public void EncoderOptionsRefuseOddOrNonPositiveValues(int width, int height, int framesPerSecond, int bitrate) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new H264EncoderOptions(width, height, framesPerSecond, bitrate).Validate());

    [Theory]
    [InlineData(1u, true)]
    [InlineData(0u, false)]
    [InlineData(null, false)]
    public void ConfiguratorUnlocksOnlyAnAsyncTransform(uint? asyncAttribute, bool unlocked)
    {
        var attributes = new Attributes(asyncAttribute);
        var configurator = new MediaFoundationTransformModeConfigurator(new AttributesProvider(attributes));

        var mode = configurator.Configure(new IMFTransform(IntPtr.Zero));

        Assert.Equal(new MediaFoundationTransformMode(unlocked, unlocked), mode);
        Assert.Equal(unlocked ? 1u : null, attributes.Unlock);
        Assert.True(attributes.Disposed);
    }

    [Fact]
    public async Task EncoderDisposalWaitsForTheEncodeUnderWay()
    {
        var native = new BlockingNativeEncoder();
        var encoder = new MediaFoundationH264Encoder(
            new VideoEncoderCapabilities(VideoCodec.H264, true, 1920, 1080, Guid.NewGuid()),
            new H264EncoderOptions(1920, 1080, 30, 1_000_000),
            new DeviceProvider(), new NativeFactory(native), new SampleAdapter());
        var encode = Task.Run(() => encoder.EncodeAsync(new Nv12Frame(), CancellationToken.None).AsTask());
        native.Entered.Wait();

        var disposal = encoder.DisposeAsync().AsTask();
        Assert.False(native.Disposed);

        native.Release.Set();
        Assert.Empty(await encode);
        await disposal;
        Assert.True(native.Disposed);
        Assert.Equal(EncoderStreamState.Closed, encoder.State);
    }

    private sealed class BlockingNativeEncoder : IMediaFoundationH264EncoderNative
    {
        public ManualResetEventSlim Entered { get; } = new();

        public ManualResetEventSlim Release { get; } = new();

        public bool Disposed { get; private set; }

        public IReadOnlyList<EncodedVideoFrame> Encode(IMFSample sample)
        {
            Entered.Set();
            Release.Wait();
            return [];
        }

        public void Dispose() => Disposed = true;
    }

    private sealed class NativeFactory(IMediaFoundationH264EncoderNative native) : IMediaFoundationH264EncoderNativeFactory
    {
        public IMediaFoundationH264EncoderNative Create(VideoEncoderCapabilities capabilities, H264EncoderOptions options, ID3D11Device device) => native;
    }

    private sealed class DeviceProvider : IDirect3D11DeviceProvider, IDirect3D11DeviceLease
    {
        public ID3D11Device NativeDevice { get; } = new(IntPtr.Zero);

        public global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice Direct3DDevice => throw new NotSupportedException();

        public IDirect3D11DeviceLease Acquire() => this;

        public void Dispose()
        {
        }
    }

    private sealed class SampleAdapter : IMediaFoundationGpuSampleAdapter
    {
        public IMediaFoundationGpuSample Create(IGpuNv12Frame frame, TimeSpan duration) => new Sample();

        private sealed class Sample : IMediaFoundationGpuSample, IMediaFoundationNativeSampleAccess
        {
            public long TimestampTicks => 0;

            public TimeSpan Duration => TimeSpan.Zero;

            public IMFSample NativeSample { get; } = new(IntPtr.Zero);

            public void Dispose()
            {
            }
        }
    }

    private sealed class Nv12Frame : IGpuNv12Frame
    {
        public ScreenFrameMetadata Metadata { get; } = new(1920, 1080, 1);

        public void Dispose()
        {
        }
    }

    private sealed class EventSource : IMediaFoundationAsyncEventSource
    {
        private Action<AsyncMftEvent>? callback;

        public int Armed { get; private set; }

        public void BeginGetEvent(Action<AsyncMftEvent> callback)
        {
            this.callback = callback;
            Armed++;
        }

        public void Raise(AsyncMftEventKind kind, Exception? error = null) => callback!(new AsyncMftEvent(kind, error));
    }

    private sealed class Lease : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }

    private sealed class AttributesProvider(Attributes attributes) : IMediaFoundationTransformAttributesProvider
    {
        public IMediaFoundationTransformAttributes GetAttributes(IMFTransform transform) => attributes;
    }

    /// <summary>
    /// A transform's attribute store; a missing async attribute fails as Media Foundation reports it.
    /// </summary>
    private sealed class Attributes(uint? asyncAttribute) : IMediaFoundationTransformAttributes
    {
        public uint? Unlock { get; private set; }

        public bool Disposed { get; private set; }

        public uint GetUInt32(Guid key) =>
            asyncAttribute ?? throw new SharpGenException(unchecked((int)0xC00D36E6), "MF_E_ATTRIBUTENOTFOUND", null);

        public void SetUInt32(Guid key, uint value) => Unlock = value;

        public void Dispose() => Disposed = true;
    }
}
