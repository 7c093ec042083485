using DorreDor.Application.Capture;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// Captures through Windows Graphics Capture and falls back to DXGI desktop duplication where it is
/// unsupported or fails to start. Both sources feed the same handoff; FrameArrived and State follow
/// the active one.
/// </summary>
internal sealed class CompositeScreenCaptureSource : IScreenCaptureSource
{
    private readonly WindowsGraphicsCaptureSource graphicsCapture;
    private readonly DxgiDesktopDuplicationCaptureSource desktopDuplication;
    private IScreenCaptureSource active;

    public CompositeScreenCaptureSource(LatestFrameHandoff handoff, IDirect3D11DeviceProvider deviceProvider)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        ArgumentNullException.ThrowIfNull(deviceProvider);
        graphicsCapture = new WindowsGraphicsCaptureSource(handoff, deviceProvider);
        desktopDuplication = new DxgiDesktopDuplicationCaptureSource(handoff, deviceProvider);
        graphicsCapture.FrameArrived += OnFrameArrived;
        desktopDuplication.FrameArrived += OnFrameArrived;
        active = graphicsCapture;
    }

    public CaptureSessionState State => active.State;

    public event EventHandler<ScreenFrameMetadata>? FrameArrived;

    public async Task StartAsync(MonitorCaptureTarget target, CancellationToken cancellationToken)
    {
        try
        {
            await graphicsCapture.StartAsync(target, cancellationToken).ConfigureAwait(false);
            active = graphicsCapture;
        }
        catch (Exception exception) when (exception is not ArgumentException and not OperationCanceledException
            && graphicsCapture.State != CaptureSessionState.Running)
        {
            // Graphics capture is missing on this Windows or could not start: duplicate the
            // desktop instead. A refused second start while it runs is passed on, so no second
            // capture starts beside it.
            active = desktopDuplication;
            await desktopDuplication.StartAsync(target, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => active.StopAsync(cancellationToken);

    public async ValueTask DisposeAsync()
    {
        graphicsCapture.FrameArrived -= OnFrameArrived;
        desktopDuplication.FrameArrived -= OnFrameArrived;
        await graphicsCapture.DisposeAsync().ConfigureAwait(false);
        await desktopDuplication.DisposeAsync().ConfigureAwait(false);
    }

    private void OnFrameArrived(object? sender, ScreenFrameMetadata metadata) => FrameArrived?.Invoke(this, metadata);
}
