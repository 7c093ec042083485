using System.Runtime.InteropServices;
using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using Direct3D11CaptureFramePool = global::Windows.Graphics.Capture.Direct3D11CaptureFramePool;
using GraphicsCaptureItem = global::Windows.Graphics.Capture.GraphicsCaptureItem;
using GraphicsCaptureSession = global::Windows.Graphics.Capture.GraphicsCaptureSession;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// Captures one monitor through Windows Graphics Capture and passes each frame to the shared
/// handoff. All start and stop work runs under _gate, so at most one transition is in progress at a
/// time.
/// </summary>
internal sealed class WindowsGraphicsCaptureSource : IScreenCaptureSource, IAsyncDisposable
{
    /// <summary>
    /// Interface id handed to CreateForMonitor, asking for the returned item in this interface.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private readonly LatestFrameHandoff _handoff;
    private readonly IDirect3D11DeviceProvider _deviceProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IDirect3D11DeviceLease? _deviceLease;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private GraphicsCaptureItem? _item;

    public WindowsGraphicsCaptureSource(
        LatestFrameHandoff handoff,
        IDirect3D11DeviceProvider deviceProvider)
    {
        _handoff = handoff;
        _deviceProvider = deviceProvider;
    }

    public CaptureSessionState State { get; private set; }
        = CaptureSessionState.Idle;

    public event EventHandler<ScreenFrameMetadata>? FrameArrived;

    public async Task StartAsync(
        MonitorCaptureTarget target,
        CancellationToken cancellationToken)
    {
        // Records the last step reached, so a wrapped failure names where startup stopped.
        var stage = "ValidateTarget";
        if (!target.IsValid)
        {
            throw new ArgumentException("A valid HMONITOR target is required.", nameof(target));
        }

        stage = "GraphicsCaptureSession.IsSupported";
        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new PlatformNotSupportedException(
                "Windows Graphics Capture is unavailable on this Windows installation.");
        }

        // Target validation and the platform check run before the gate, so bad input fails fast
        // without waiting on a running stop.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Restart is allowed only from Idle or Stopped. Starting, Running, Stopping and
            // Faulted are all refused here.
            if (State is not CaptureSessionState.Idle and not CaptureSessionState.Stopped)
            {
                throw new InvalidOperationException("Capture is already active.");
            }

            State = CaptureSessionState.Starting;
            stage = "CreateItemForMonitor";
            // The item comes first because its Size sets the frame pool's buffer size.
            _item = CreateItemForMonitor(target.Handle);

            stage = "AcquireD3D11Device";
            _deviceLease = _deviceProvider.Acquire();
            stage = "Direct3D11CaptureFramePool.CreateFreeThreaded";
            // The free-threaded pool raises FrameArrived on a worker thread, not the caller's
            // thread. Two buffers let one frame be read while the next is written.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _deviceLease.Direct3DDevice,
                global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                numberOfBuffers: 2,
                _item.Size);

            // Handlers are attached before StartCapture so the first frame and an early close are
            // not missed.
            _framePool.FrameArrived += OnFrameArrived;
            _item.Closed += OnItemClosed;
            stage = "FramePool.CreateCaptureSession";
            _session = _framePool.CreateCaptureSession(_item);
            stage = "GraphicsCaptureSession.StartCapture";
            _session.StartCapture();
            State = CaptureSessionState.Running;
        }
        catch (Exception exception) when (exception is
            not ArgumentException and
            not PlatformNotSupportedException and
            not InvalidOperationException)
        {
            // Releases whatever was created before the failure, then marks the source Faulted.
            await DisposeCaptureAsync().ConfigureAwait(false);
            State = CaptureSessionState.Faulted;
            throw new InvalidOperationException(
                $"Windows Graphics Capture start failed at {stage}.",
                exception);
        }
        // Only a start that got past the state check tears down; a refused start leaves the
        // running or faulted capture as it is.
        catch when (State == CaptureSessionState.Starting)
        {
            await DisposeCaptureAsync().ConfigureAwait(false);
            State = CaptureSessionState.Faulted;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stop is idempotent: a second call, or one made before any start, returns without
            // work.
            if (State is CaptureSessionState.Idle or CaptureSessionState.Stopped)
            {
                return;
            }

            State = CaptureSessionState.Stopping;
            await DisposeCaptureAsync().ConfigureAwait(false);
            State = CaptureSessionState.Stopped;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops capture before disposing the gate, because StopAsync still needs the gate.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// Builds a capture item for an HMONITOR through the interop factory. Every native handle and
    /// string created here is released on all paths.
    /// </summary>
    private static GraphicsCaptureItem CreateItemForMonitor(nint monitor)
    {
        ThrowIfFailed(
            Direct3D11WinRtInterop.WindowsCreateString(
                "Windows.Graphics.Capture.GraphicsCaptureItem",
                (uint)"Windows.Graphics.Capture.GraphicsCaptureItem".Length,
                out var classId),
            "WindowsCreateString(GraphicsCaptureItem)");

        var factory = nint.Zero;
        try
        {
            // IUnknown interface id; the factory is then cast to the interop interface through
            // COM.
            var factoryGuid = new Guid("00000000-0000-0000-C000-000000000046");
            ThrowIfFailed(
                Direct3D11WinRtInterop.RoGetActivationFactory(classId, ref factoryGuid, out factory),
                "RoGetActivationFactory(GraphicsCaptureItem)");

            var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
            var itemGuid = GraphicsCaptureItemGuid;
            ThrowIfFailed(
                interop.CreateForMonitor(monitor, ref itemGuid, out var itemHandle),
                "IGraphicsCaptureItemInterop.CreateForMonitor");
            try
            {
                // Wraps the raw pointer in a projected object. The local reference from
                // CreateForMonitor is then released in the finally block.
                return WinRT.MarshalInterface<GraphicsCaptureItem>.FromAbi(itemHandle);
            }
            finally
            {
                Marshal.Release(itemHandle);
            }
        }
        finally
        {
            if (factory != nint.Zero)
            {
                Marshal.Release(factory);
            }

            // Runs even when activation fails, so the class-name string is always freed.
            Direct3D11WinRtInterop.WindowsDeleteString(classId);
        }
    }

    private static void ThrowIfFailed(int result, string operation)
    {
        // A negative HRESULT means failure; zero and positive success codes return normally.
        if (result >= 0)
        {
            return;
        }

        var inner = Marshal.GetExceptionForHR(result)
            ?? new InvalidOperationException(operation);
        throw new InvalidOperationException(
            $"{operation} failed with HRESULT 0x{result:X8}.",
            inner);
    }

    /// <summary>
    /// Runs on a pool worker thread. The handoff receives the frame before subscribers get its
    /// metadata.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        var frame = sender.TryGetNextFrame();
        var captured = new WindowsCapturedFrame(frame);
        _handoff.Offer(captured);
        FrameArrived?.Invoke(this, captured.Metadata);
    }

    /// <summary>
    /// Closing the item, for example when the display goes away, stops capture through the same
    /// gated path as an explicit stop.
    /// </summary>
    private async void OnItemClosed(
        GraphicsCaptureItem sender,
        object args)
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Unsubscribes first so no callback runs during teardown. The session is disposed before its
    /// pool, and the device lease after both. Pending frames are cleared last.
    /// </summary>
    private Task DisposeCaptureAsync()
    {
        if (_framePool is not null)
        {
            _framePool.FrameArrived -= OnFrameArrived;
        }

        if (_item is not null)
        {
            _item.Closed -= OnItemClosed;
        }

        _session?.Dispose();
        _session = null;

        _framePool?.Dispose();
        _framePool = null;

        _item = null;

        _deviceLease?.Dispose();
        _deviceLease = null;

        _handoff.Clear();

        return Task.CompletedTask;
    }
}
