using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Encoder input sample wrapping a GPU frame. Disposing it releases the sample.
/// </summary>
public interface IMediaFoundationGpuSample : IDisposable
{
    long TimestampTicks { get; }
    TimeSpan Duration { get; }
}

public interface IMediaFoundationGpuSampleAdapter
{
    IMediaFoundationGpuSample Create(
        IGpuNv12Frame frame,
        TimeSpan duration);
}

/// <summary>
/// Owns the native sample; Sample is valid only until this object is disposed.
/// </summary>
internal interface IMediaFoundationGpuSampleNative : IDisposable
{
    IMFSample Sample { get; }
}

internal interface IMediaFoundationGpuSampleNativeFactory
{
    /// <summary>
    /// Wraps the texture in a sample with timing given in ticks.
    /// </summary>
    IMediaFoundationGpuSampleNative Create(
        ID3D11Texture2D texture,
        long timestampTicks,
        long durationTicks);
}

internal interface IMediaFoundationNativeSampleAccess
{
    IMFSample NativeSample { get; }
}
