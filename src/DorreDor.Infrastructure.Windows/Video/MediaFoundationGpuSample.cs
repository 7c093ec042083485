/*
 * Wraps a captured D3D11 NV12 frame as a Media Foundation sample backed by its GPU texture,
 * without copying pixels. The adapter validates the frame, asks a native factory for the
 * IMFSample, and returns an object that owns both the frame and the native sample until it is
 * disposed. Ownership of the frame passes to Create: if sample creation fails, the frame is
 * disposed there before the exception is rethrown.
 */
using System.Runtime.Versioning;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

// Own COM AddRef/Release on the application capture-loop thread, not in the native MFT thread.
public sealed class MediaFoundationGpuSampleAdapter : IMediaFoundationGpuSampleAdapter
{
    private readonly IMediaFoundationGpuSampleNativeFactory nativeFactory;
    private readonly AsyncEncoderDiagnostics? diagnostics;

    internal MediaFoundationGpuSampleAdapter(
        IMediaFoundationGpuSampleNativeFactory nativeFactory,
        AsyncEncoderDiagnostics? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(nativeFactory);
        this.nativeFactory = nativeFactory;
        this.diagnostics = diagnostics;
    }

    public IMediaFoundationGpuSample Create(IGpuNv12Frame frame, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);
        if (frame is not ID3D11Nv12TextureFrame textureFrame) throw new ArgumentException(
            "The frame must expose a Windows D3D11 NV12 texture.", nameof(frame));
        try
        {
            // Timestamp and duration pass through as TimeSpan ticks, which are 100-nanosecond
            // units, the same unit Media Foundation sample times use.
            var nativeSample = nativeFactory.Create(textureFrame.NativeTexture,
                frame.Metadata.TimestampTicks, duration.Ticks);
            diagnostics?.SampleCreated();
            return new MediaFoundationGpuSample(frame, nativeSample, duration);
        }
        catch
        {
            frame.Dispose();
            throw;
        }
    }
}

internal sealed class MediaFoundationGpuSampleNativeFactory : IMediaFoundationGpuSampleNativeFactory
{
    public IMediaFoundationGpuSampleNative Create(
        ID3D11Texture2D texture, long timestampTicks, long durationTicks)
    {
        ArgumentNullException.ThrowIfNull(texture);
        IMFMediaBuffer? buffer = null;
        IMFSample? sample = null;
        try
        {
            // Subresource 0 and a false bottom-up flag wrap the texture's first subresource as a
            // top-down DXGI surface buffer.
            buffer = MediaFactory.MFCreateDXGISurfaceBuffer(
                typeof(ID3D11Texture2D).GUID, texture, 0, false);
            sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            sample.SampleTime = timestampTicks;
            sample.SampleDuration = durationTicks;

            return new MediaFoundationGpuSampleNative(sample);
        }
        catch
        {
            // Only the sample needs disposing on failure. The buffer reference is released in the
            // finally on every path, because after AddBuffer the sample keeps its own reference.
            sample?.Dispose();
            throw;
        }
        finally { buffer?.Dispose(); }
    }
}

internal sealed class MediaFoundationGpuSampleNative(IMFSample sample) : IMediaFoundationGpuSampleNative
{
    private IMFSample? sample = sample;

    public IMFSample Sample =>
        sample ?? throw new ObjectDisposedException(nameof(MediaFoundationGpuSampleNative));

    /// <summary>
    /// Exchange makes disposal run once even under concurrent calls; after it, Sample throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref sample, null)?.Dispose();
}

internal sealed class MediaFoundationGpuSample(IGpuNv12Frame frame,
    IMediaFoundationGpuSampleNative nativeSample, TimeSpan duration) :
    IMediaFoundationGpuSample, IMediaFoundationNativeSampleAccess
{
    private IGpuNv12Frame? frame = frame;
    private IMediaFoundationGpuSampleNative? nativeSample = nativeSample;

    /// <summary>
    /// The timestamp is copied at construction, so it stays readable after the frame is disposed.
    /// </summary>
    public long TimestampTicks { get; } = frame.Metadata.TimestampTicks;
    public TimeSpan Duration { get; } = duration;
    internal IMFSample NativeSample => nativeSample?.Sample ??
        throw new ObjectDisposedException(nameof(MediaFoundationGpuSample));
    IMFSample IMediaFoundationNativeSampleAccess.NativeSample => NativeSample;

    public void Dispose()
    {
        // The native sample is released first and the frame last, when the using scope ends, so
        // the texture outlives the sample that references it.
        var native = Interlocked.Exchange(ref nativeSample, null);
        using var ownedFrame = Interlocked.Exchange(ref frame, null);
        native?.Dispose();
    }
}
