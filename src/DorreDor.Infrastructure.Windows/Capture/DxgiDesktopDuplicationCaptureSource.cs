/*
 * Captures one monitor's desktop through DXGI desktop duplication and hands each new frame, as a
 * private texture copy, to a shared LatestFrameHandoff while raising FrameArrived with its size
 * and timestamp. StartAsync and StopAsync are serialized by a one-permit semaphore and move the
 * session through Starting, Running, Stopping and Stopped, or Faulted when starting or the capture
 * loop fails. Starting leases a Direct3D 11 device, finds the DXGI output whose monitor handle
 * matches the target, duplicates it and runs the loop as a thread-pool task. Teardown cancels the
 * loop, awaits it, then releases the duplication, the device lease and the handoff's frame in that
 * order.
 */
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using ResourceUsage = Vortice.Direct3D11.ResourceUsage;
using ResultCode = Vortice.DXGI.ResultCode;

namespace DorreDor.Infrastructure.Windows.Capture;

internal sealed class DxgiDesktopDuplicationCaptureSource : IScreenCaptureSource
{
    private readonly LatestFrameHandoff handoff;
    /// <summary>
    /// One permit, so start, stop and teardown never overlap; DisposeAsync disposes it after the
    /// final stop.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly IDirect3D11DeviceProvider deviceProvider;
    /// <summary>
    /// Linked to the caller's start token, so cancelling either one ends the capture loop.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private Task? worker;
    private IDirect3D11DeviceLease? deviceLease;
    private IDXGIOutputDuplication? duplication;
    /// <summary>
    /// Written under the gate by start and stop, and by the capture loop when it faults.
    /// </summary>
    private CaptureSessionState state;

    public DxgiDesktopDuplicationCaptureSource(LatestFrameHandoff handoff, IDirect3D11DeviceProvider deviceProvider)
    {
        this.handoff = handoff;
        this.deviceProvider = deviceProvider;
    }

    public CaptureSessionState State => state;

    public event EventHandler<ScreenFrameMetadata>? FrameArrived;

    public async Task StartAsync(MonitorCaptureTarget target, CancellationToken cancellationToken)
    {
        if (!target.IsValid) throw new ArgumentException("A valid HMONITOR target is required.", nameof(target));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A Faulted source is refused here; StopAsync tears it down and moves it to Stopped,
            // after which it can start again.
            if (state is not (CaptureSessionState.Created or CaptureSessionState.Stopped))
                throw new InvalidOperationException("Capture is already active.");
            state = CaptureSessionState.Starting;
            deviceLease = deviceProvider.Acquire();
            duplication = CreateDuplication(deviceLease.NativeDevice, target.Handle);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The worker observes cancellation only through the linked token passed into the loop.
            worker = Task.Run(() => CaptureLoopAsync(cancellation.Token), CancellationToken.None);
            state = CaptureSessionState.Running;
        }
        catch
        {
            // Releases whatever was set up before the failure, such as a lease acquired before
            // duplication failed; every field is null-checked there.
            await DisposeCaptureAsync().ConfigureAwait(false);
            state = CaptureSessionState.Faulted;
            throw;
        }
        finally { gate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Stopping a source that never started or is already stopped does nothing.
            if (state is CaptureSessionState.Created or CaptureSessionState.Stopped) return;
            state = CaptureSessionState.Stopping;
            await DisposeCaptureAsync().ConfigureAwait(false);
            state = CaptureSessionState.Stopped;
        }
        finally { gate.Release(); }
    }

    private async Task CaptureLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            IDXGIResource? resource = null;
            var acquired = false;
            try
            {
                // The 100 ms timeout lets an idle screen recheck the token about ten times a
                // second; the timeout error is caught below and the loop goes round again.
                duplication!.AcquireNextFrame(timeoutInMilliseconds: 100, out _, out resource).CheckError();
                // ReleaseFrame is owed only after a successful acquire, which this flag records
                // for the finally block.
                acquired = true;
                using ID3D11Texture2D source = resource!.QueryInterface<ID3D11Texture2D>();
                // The duplication's surface is reused for the next frame, so the frame keeps a copy.
                var copy = CopyTexture(source);
                try
                {
                    var frame = new DxgiDesktopFrame(copy);
                    handoff.Offer(frame);
                    // Subscribers get only the metadata; the texture itself is reached through the
                    // handoff.
                    FrameArrived?.Invoke(this, frame.Metadata);
                }
                // The frame owns the copy once handed off, so it is released here only on failure.
                catch { copy.Dispose(); throw; }
            }
            catch (SharpGenException exception) when (exception.ResultCode == ResultCode.WaitTimeout) { continue; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            // Any other failure, such as lost access after a display mode change, ends capture;
            // the source shows it as Faulted, and StopAsync then lets it be started again.
            catch { state = CaptureSessionState.Faulted; throw; }
            finally
            {
                resource?.Dispose();
                // Errors from ReleaseFrame are swallowed so cleanup cannot replace the exception
                // already propagating.
                if (acquired) { try { duplication?.ReleaseFrame(); } catch { } }
            }
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        gate.Dispose();
    }

    private async Task DisposeCaptureAsync()
    {
        // Cancelling first lets the loop leave within about one acquire timeout; a faulted
        // worker's exception is ignored because its state is already set.
        cancellation?.Cancel();
        if (worker is not null)
        {
            try { await worker.ConfigureAwait(false); } catch { }
        }
        worker = null;
        cancellation?.Dispose();
        cancellation = null;
        // The duplication is disposed only after the worker has finished, since the loop calls it
        // until then.
        duplication?.Dispose();
        duplication = null;
        deviceLease?.Dispose();
        deviceLease = null;
        handoff.Clear();
    }

    private static IDXGIOutputDuplication CreateDuplication(ID3D11Device device, IntPtr monitor)
    {
        // Tracks the last step attempted, so the wrapped error names where DXGI failed.
        var stage = "QueryIDXGIDevice";
        try
        {
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            stage = nameof(IDXGIDevice.GetAdapter);
            dxgiDevice.GetAdapter(out IDXGIAdapter adapter).CheckError();
            using var scopedAdapter = adapter;
            // Outputs are tried from index 0 until EnumOutputs reports NotFound, which breaks to
            // the not-found exception below; with two outputs and the target on the second, index
            // 0 is skipped and index 1 is duplicated.
            for (uint outputIndex = 0; ; outputIndex++)
            {
                IDXGIOutput? output = null;
                try
                {
                    stage = $"{nameof(IDXGIAdapter.EnumOutputs)}[{outputIndex}]";
                    scopedAdapter.EnumOutputs(outputIndex, out output).CheckError();
                    if (output.Description.Monitor != monitor)
                    {
                        output.Dispose();
                        continue;
                    }
                    stage = "QueryIDXGIOutput1";
                    using var output1 = output.QueryInterface<IDXGIOutput1>();
                    stage = nameof(IDXGIOutput1.DuplicateOutput);
                    // Only outputs of the leased device's adapter are searched, so a monitor
                    // driven by another adapter ends as not found.
                    return output1.DuplicateOutput(device);
                }
                catch (SharpGenException exception) when (exception.ResultCode == ResultCode.NotFound) { break; }
                catch (SharpGenException exception)
                {
                    // Wrapped as InvalidOperationException, which the outer SharpGenException
                    // handler does not catch again.
                    throw new InvalidOperationException($"DXGI desktop duplication failed at {stage}: 0x{exception.HResult:X8}.", exception);
                }
                finally { output?.Dispose(); }
            }
        }
        catch (SharpGenException exception)
        {
            throw new InvalidOperationException($"DXGI desktop duplication failed at {stage}: 0x{exception.HResult:X8}.", exception);
        }
        throw new InvalidOperationException("The requested monitor was not found through DXGI output duplication.");
    }

    /// <summary>
    /// Returns a copy of the texture with one mip level, one array slice and no multisampling,
    /// bindable as a shader resource, that the caller owns and must dispose; the capture loop and
    /// both capture sources' frames make their copies here.
    /// </summary>
    internal static ID3D11Texture2D CopyTexture(ID3D11Texture2D source)
    {
        var description = source.Description;
        using var device = source.Device;
        // Width, height and format follow the source so CopyResource below can copy the whole
        // resource in one call.
        var copy = device.CreateTexture2D(new Texture2DDescription
        {
            Width = description.Width,
            Height = description.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = description.Format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        device.ImmediateContext.CopyResource(copy, source);
        return copy;
    }

    /// <summary>
    /// Owns one texture copy; AcquireTexture gives each caller a further copy, so disposing the
    /// frame leaves those copies usable.
    /// </summary>
    private sealed class DxgiDesktopFrame(ID3D11Texture2D texture) : ID3D11TextureFrame
    {
        private ID3D11Texture2D? texture = texture;
        /// <summary>
        /// Computed once at construction; the timestamp is the UTC time the frame was wrapped, not
        /// a time reported by DXGI.
        /// </summary>
        public ScreenFrameMetadata Metadata { get; } = new((int)texture.Description.Width, (int)texture.Description.Height, DateTime.UtcNow.Ticks);
        public ID3D11Texture2D AcquireTexture() =>
            CopyTexture(texture ?? throw new ObjectDisposedException(nameof(DxgiDesktopFrame)));
        /// <summary>
        /// Interlocked.Exchange makes repeated or concurrent Dispose calls release the texture
        /// once; afterwards AcquireTexture throws ObjectDisposedException.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref texture, null)?.Dispose();
    }
}
