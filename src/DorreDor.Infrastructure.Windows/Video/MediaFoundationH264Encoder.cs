/*
 * Encodes captured NV12 frames to H.264 through a Media Foundation transform that an injected
 * native factory creates on a leased D3D11 device. With hardware-accelerated capabilities, the
 * frame's GPU texture goes to the encoder as a sample; otherwise the texture is read back into CPU
 * memory and packed into a memory-buffer sample. A one-slot semaphore serializes encodes with each
 * other and with disposal, and a disposed flag is checked both before and after taking it. State
 * moves from Configured to Running, then to Faulted on an encode error or to Closed on disposal.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using DorreDor.Infrastructure.Windows.Capture;
using DorreDor.Application.Video;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace DorreDor.Infrastructure.Windows.Video;

public sealed class MediaFoundationH264EncoderFactory(
    IDirect3D11DeviceProvider deviceProvider,
    IMediaFoundationH264EncoderNativeFactory nativeFactory,
    IMediaFoundationGpuSampleAdapter sampleAdapter) : IMediaFoundationH264EncoderFactory
{
    public IFrameEncoder Create(
        VideoEncoderCapabilities capabilities, H264EncoderOptions options) =>
        new MediaFoundationH264Encoder(
            capabilities, options, deviceProvider, nativeFactory, sampleAdapter);
}

public sealed class MediaFoundationH264Encoder : IFrameEncoder
{
    /// <summary>
    /// Leased in the constructor after the argument checks, and released only by DisposeAsync or by
    /// a failed native-encoder creation.
    /// </summary>
    private readonly IDirect3D11DeviceLease deviceLease;
    private readonly H264EncoderOptions options;
    private readonly IMediaFoundationGpuSampleAdapter sampleAdapter;
    private IMediaFoundationH264EncoderNative? nativeEncoder;
    private int disposed;
    private readonly SemaphoreSlim gate = new(1, 1);

    public MediaFoundationH264Encoder(
        VideoEncoderCapabilities capabilities,
        H264EncoderOptions options,
        IDirect3D11DeviceProvider deviceProvider,
        IMediaFoundationH264EncoderNativeFactory nativeFactory,
        IMediaFoundationGpuSampleAdapter sampleAdapter)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(deviceProvider);
        ArgumentNullException.ThrowIfNull(nativeFactory);
        ArgumentNullException.ThrowIfNull(sampleAdapter);
        // Validation runs before the device is leased, so invalid options or capabilities acquire
        // nothing.
        options.Validate();
        if (capabilities.Codec != VideoCodec.H264 || capabilities.MftClsid is null)
            throw new ArgumentException("An H.264 capability with an MFT CLSID is required.", nameof(capabilities));

        Capabilities = capabilities;
        this.options = options;
        this.sampleAdapter = sampleAdapter;
        State = EncoderStreamState.Configured;
        deviceLease = deviceProvider.Acquire();
        try
        {
            nativeEncoder = nativeFactory.Create(capabilities, options, deviceLease.NativeDevice);
            State = EncoderStreamState.Running;
        }
        catch
        {
            State = EncoderStreamState.Faulted;
            deviceLease.Dispose();
            throw;
        }
    }

    public VideoEncoderCapabilities Capabilities { get; }
    public EncoderStreamState State { get; private set; }

    public async ValueTask<IReadOnlyList<EncodedVideoFrame>> EncodeAsync(
        ICapturedFrame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (frame is not IGpuNv12Frame nv12Frame)
            throw new ArgumentException("The H.264 encoder requires a GPU-backed NV12 frame.", nameof(frame));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check after the lock so a concurrent ownership disposal cannot mutate borrowed GPU.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Integer division truncates: at 30 frames per second, 10,000,000 / 30 gives 333,333
            // ticks, about 33.3 ms.
            var frameDuration = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / options.FramesPerSecond);
            if (Capabilities.HardwareAccelerated)
            {
                // MediaFoundationGpuSampleAdapter gives the sample ownership of the frame, so
                // disposing the sample at the end of the scope also disposes the frame.
                using var gpuSample = sampleAdapter.Create(nv12Frame, frameDuration);
                var nativeAccess = gpuSample as IMediaFoundationNativeSampleAccess ??
                    throw new InvalidOperationException("The GPU sample adapter did not expose a Media Foundation sample.");
                return nativeEncoder?.Encode(nativeAccess.NativeSample) ?? throw new ObjectDisposedException(nameof(MediaFoundationH264Encoder));
            }

            // Normal Media Foundation encode does not borrow textures beyond the current sample; read
            // the real NV12 surface now, then release it at this dispatcher iteration's boundary.
            try
            {
                using var softwareSample = CreateSoftwareSample(nv12Frame, frameDuration);
                return nativeEncoder?.Encode(softwareSample) ?? throw new ObjectDisposedException(nameof(MediaFoundationH264Encoder));
            }
            finally { nv12Frame.Dispose(); }
        }
        catch
        {
            // Any failure after the gate is taken, including the disposed re-check, marks the
            // stream Faulted. Cancellation while waiting for the gate throws before the try and
            // leaves the state unchanged.
            State = EncoderStreamState.Faulted;
            throw;
        }
        finally { gate.Release(); }
    }

    private IMFSample CreateSoftwareSample(IGpuNv12Frame frame, TimeSpan duration)
    {
        if (frame is not ID3D11Nv12TextureFrame native)
            throw new ArgumentException("Software encoding requires an NV12 texture.", nameof(frame));

        var width = frame.Metadata.Width;
        var height = frame.Metadata.Height;
        // NV12 holds a full-size luma plane plus an interleaved chroma plane of half height:
        // 1920x1080 gives 2,073,600 + 1,036,800 = 3,110,400 bytes. The checked context turns an
        // int overflow into OverflowException.
        var bytes = checked(width * height * 3 / 2);
        var device = deviceLease.NativeDevice;
        // Map can read only a staging texture with CPU read access, so the frame's texture is
        // copied into one first.
        var staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read
        });
        try
        {
            device.ImmediateContext.CopyResource(staging, native.NativeTexture);
            var mapped = device.ImmediateContext.Map(staging, 0, MapMode.Read, MapFlags.None);
            byte[] packed = new byte[bytes];
            try
            {
                var target = 0;
                // Mapped rows are RowPitch bytes apart, which can exceed width, so each row is
                // copied separately into a tightly packed array; with a 2048-byte pitch, luma row
                // 5 starts at 10,240.
                for (var row = 0; row < height; row++)
                {
                    Marshal.Copy(
                        nint.Add(mapped.DataPointer, checked(row * (int)mapped.RowPitch)),
                        packed, target, width);
                    target += width;
                }
                // The chroma plane follows the height rows of luma in mapped memory and has
                // height/2 rows, each width bytes of interleaved U and V. At 1080 rows and a pitch
                // of 2048, it starts at offset 2,211,840.
                var uvSource = nint.Add(mapped.DataPointer, checked(height * (int)mapped.RowPitch));
                for (var row = 0; row < height / 2; row++)
                {
                    Marshal.Copy(
                        nint.Add(uvSource, checked(row * (int)mapped.RowPitch)), packed, target, width);
                    target += width;
                }
            }
            finally { device.ImmediateContext.Unmap(staging, 0); }

            // The sample goes back to the caller, which disposes it after encoding; it is disposed
            // here only if filling it fails.
            var sample = MediaFactory.MFCreateSample();
            try
            {
                using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
                buffer.Lock(out var data, out var maxLength, out _);
                try
                {
                    // Keeps the copy below from writing past the buffer Media Foundation
                    // allocated.
                    if (maxLength < bytes) throw new InvalidOperationException("Software encoder buffer is too small.");
                    Marshal.Copy(packed, 0, data, bytes);
                }
                finally { buffer.Unlock(); }
                // Sets how many bytes of the buffer hold valid data; Lock does not set it.
                buffer.CurrentLength = bytes;
                sample.AddBuffer(buffer);
                sample.SampleTime = frame.Metadata.TimestampTicks;
                sample.SampleDuration = duration.Ticks;
                return sample;
            }
            catch
            {
                sample.Dispose();
                throw;
            }
        }
        finally { staging?.Dispose(); }
    }

    /// <summary>
    /// Disposal takes the gate, so an encode already under way finishes before the native encoder
    /// and device are released; the re-check after WaitAsync in EncodeAsync then keeps a waiting
    /// encode off released resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later or concurrent calls return at once, even before the
        // first has finished.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // No cancellation token is passed, so disposal always waits for an in-flight encode to
        // leave the gate.
        await gate.WaitAsync().ConfigureAwait(false);
        try { nativeEncoder?.Dispose(); }
        finally
        {
            // The encoder is cleared and the lease released even if native disposal throws, and
            // the exception still propagates after this cleanup.
            nativeEncoder = null;
            deviceLease.Dispose();
            // The gate is released, not disposed, so encodes still waiting on it wake and fail
            // the re-check instead of waiting forever.
            gate.Release();
            // A Faulted state survives disposal; any other state becomes Closed.
            if (State != EncoderStreamState.Faulted) State = EncoderStreamState.Closed;
        }
    }
}
