using DorreDor.Application.Video;

namespace DorreDor.Application.Capture;

public readonly record struct ScreenFrameMetadata(int Width, int Height, long TimestampTicks);

/// <summary>
/// A monitor to capture, by its HMONITOR handle.
/// </summary>
public readonly record struct MonitorCaptureTarget(nint Handle)
{
    public bool IsValid => Handle != nint.Zero;
}

public enum CaptureSessionState
{
    Created,
    Idle,
    Starting,
    Running,
    Stopping,
    Stopped,
    Faulted
}

public interface IScreenCaptureSource : IAsyncDisposable
{
    CaptureSessionState State { get; }

    /// <summary>
    /// Raised after a frame has been offered to the shared handoff.
    /// </summary>
    event EventHandler<ScreenFrameMetadata>? FrameArrived;

    Task StartAsync(MonitorCaptureTarget target, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Passes captured frames to one consumer, keeping only the newest: a frame that is replaced or
/// cleared before it is taken is disposed here, so a slow consumer never holds up capture.
/// </summary>
public sealed class LatestFrameHandoff
{
    private ICapturedFrame? pending;

    public void Offer(ICapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        Interlocked.Exchange(ref pending, frame)?.Dispose();
    }

    /// <summary>
    /// Hands the pending frame to the caller, who then owns and disposes it.
    /// </summary>
    public bool TryTake(out ICapturedFrame? frame)
    {
        frame = Interlocked.Exchange(ref pending, null);
        return frame is not null;
    }

    public void Clear() => Interlocked.Exchange(ref pending, null)?.Dispose();
}
