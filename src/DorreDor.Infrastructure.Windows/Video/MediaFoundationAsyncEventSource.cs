/*
 * Arms Media Foundation event delivery on demand. Each BeginGetEvent call requests one next event
 * from the generator, routed through a single lazily created callback that is shared by all calls.
 * A failed registration surfaces as VideoEncodeException carrying the native HRESULT, and disposal
 * stops the callback.
 */
using System.Runtime.Versioning;
using System.Threading;
using Vortice.MediaFoundation;
using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MediaFoundationAsyncEventSource : IMediaFoundationAsyncEventSource
{
    private readonly IMFMediaEventGenerator eventGenerator;
    private readonly AsyncEncoderDiagnostics diagnostics;
    private MediaFoundationAsyncEventCallback? callback;
    private int disposed;

    public MediaFoundationAsyncEventSource(
        IMFMediaEventGenerator eventGenerator,
        AsyncEncoderDiagnostics diagnostics)
    {
        this.eventGenerator = eventGenerator;
        this.diagnostics = diagnostics;
    }

    public void BeginGetEvent(Action<AsyncMftEvent> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Only the first publish delegate is kept; later calls reuse the existing callback, so a
        // different delegate passed then is ignored.
        callback ??= new MediaFoundationAsyncEventCallback(eventGenerator, publish, diagnostics);
        try
        {
            diagnostics.BeginGetEvent();
            eventGenerator.BeginGetEvent(callback, null);
        }
        catch (Exception ex)
        {
            throw new VideoEncodeException("async event registration", ex.HResult, ex);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        callback?.Dispose();
        callback = null;
    }
}
