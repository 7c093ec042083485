/*
 * Receives Media Foundation transform events on COM threads and forwards each to a single publish
 * delegate as an AsyncMftEvent, counting it in the diagnostics. Invoke completes one pending
 * BeginGetEvent and does not request another, so the owner must call BeginGetEvent again for each
 * further event. A disposed flag, raised before the COM base is released, makes late callbacks
 * return without touching the generator.
 */
using System.Runtime.Versioning;
using System.Threading;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using DorreDor.Application.Video;

namespace DorreDor.Infrastructure.Windows.Video;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MediaFoundationAsyncEventCallback : CallbackBase, IMFAsyncCallback
{
    private readonly IMFMediaEventGenerator eventGenerator;
    private readonly Action<AsyncMftEvent> publish;
    private readonly AsyncEncoderDiagnostics diagnostics;
    private int disposed;

    public MediaFoundationAsyncEventCallback(
        IMFMediaEventGenerator eventGenerator,
        Action<AsyncMftEvent> publish,
        AsyncEncoderDiagnostics diagnostics)
    {
        this.eventGenerator = eventGenerator;
        this.publish = publish;
        this.diagnostics = diagnostics;
    }

    // Start must be called only after registration is published so no MFT event is missed.
    public void Start() => eventGenerator.BeginGetEvent(this, null);

    /// <summary>
    /// No flags and queue 0 ask for no special dispatching, so the callback runs on whichever work
    /// queue Media Foundation picks.
    /// </summary>
    public Result GetParameters(out AsyncCallbackFlags flags, out int queue)
    {
        flags = AsyncCallbackFlags.None;
        queue = 0;
        return Result.Ok;
    }

    // Invoke arrives on COM threads; ignore a callback already racing Dispose.
    public Result Invoke(IMFAsyncResult result)
    {
        if (Volatile.Read(ref disposed) != 0) return Result.Ok;
        try
        {
            // EndGetEvent completes this one registration, and the event object is released when
            // Invoke returns. NeedInput and HaveOutput map to their own kinds, and any other event
            // type becomes Terminal.
            using var mediaEvent = eventGenerator.EndGetEvent(result);
            // Do not drain output in the callback; only publish the state change to one worker.
            publish(mediaEvent.EventType == MediaEventTypes.TransformNeedInput ? CountNeedInput() :
                mediaEvent.EventType == MediaEventTypes.TransformHaveOutput ? CountHaveOutput() : CountOtherEvent());
            return Result.Ok;
        }
#pragma warning disable CA1031 // COM callbacks must never propagate arbitrary native exceptions.
        catch (Exception ex)
        {
            // A failing EndGetEvent or a throwing publish is reported as an Error event carrying
            // the exception, and Ok is still returned to Media Foundation.
            diagnostics.Faulted();
            publish(new AsyncMftEvent(AsyncMftEventKind.Error, ex));
            return Result.Ok;
        }
#pragma warning restore CA1031
    }

    private AsyncMftEvent CountNeedInput()
    {
        diagnostics.NeedInput();
        return new AsyncMftEvent(AsyncMftEventKind.NeedInput);
    }

    private AsyncMftEvent CountHaveOutput()
    {
        diagnostics.HaveOutput();
        return new AsyncMftEvent(AsyncMftEventKind.HaveOutput);
    }

    private AsyncMftEvent CountOtherEvent()
    {
        diagnostics.OtherEvent();
        return new AsyncMftEvent(AsyncMftEventKind.Terminal);
    }

    // Reject callbacks already in flight.
    public new void Dispose()
    {
        // The flag is raised before base disposal, so an Invoke that starts afterwards returns
        // early; one already past the check still runs.
        Interlocked.Exchange(ref disposed, 1);
        base.Dispose();
    }
}
