/*
 * Connects one sample lease at a time to the event stream of an asynchronous Media Foundation
 * transform. The constructor asks the event source for the first event, and each handled event
 * asks for the next one, so only one event request is outstanding at a time. A lease passed to
 * SetPendingInput is submitted once the transform has raised NeedInput. The lease is then held as
 * in flight and disposed when drainOutput returns true after HaveOutput. A single lock guards all
 * lease and flag state. StopProcessing, Dispose or a Terminal event release both leases silently,
 * while an Error event or any exception also marks the driver faulted and reports to onFault.
 */
using DorreDor.Application.Video;
using System;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Error is only read for the Error kind; when it is null there, a generic
/// InvalidOperationException is thrown instead.
/// </summary>
public sealed record AsyncMftEvent(
    AsyncMftEventKind Kind,
    Exception? Error = null);

/// <summary>
/// Serializes Media Foundation asynchronous MFT callbacks and owns lease lifetime.
/// </summary>
public sealed class AsyncMftEventDriver : IAsyncMftEventDriver
{
    private readonly IMediaFoundationAsyncEventSource eventSource;
    private readonly Action<IDisposable> submitInput;
    private readonly Func<bool> drainOutput;
    private readonly Action<Exception>? onFault;
    private readonly object sync = new();
    /// <summary>
    /// Lease handed over by SetPendingInput but not yet passed to submitInput.
    /// </summary>
    private IDisposable? pendingInput;
    /// <summary>
    /// Lease already passed to submitInput; it is disposed when drainOutput returns true or on
    /// terminal cleanup.
    /// </summary>
    private IDisposable? inFlightInput;
    /// <summary>
    /// Records a NeedInput that found nothing to submit, so the next SetPendingInput submits
    /// immediately.
    /// </summary>
    private bool inputRequested;
    private bool disposed;
    private bool faulted;

    public AsyncMftEventDriver(
        IMediaFoundationAsyncEventSource eventSource,
        Action<IDisposable> submitInput,
        Func<bool> drainOutput,
        Action<Exception>? onFault = null)
    {
        this.eventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));
        this.submitInput = submitInput ?? throw new ArgumentNullException(nameof(submitInput));
        this.drainOutput = drainOutput ?? throw new ArgumentNullException(nameof(drainOutput));
        this.onFault = onFault;
        // Arms the first event request; every later request is armed by OnEvent after it handles
        // an event.
        Rearm();
    }

    public void SetPendingInput(IDisposable sampleLease)
    {
        ArgumentNullException.ThrowIfNull(sampleLease);

        lock (sync)
        {
            ThrowIfTerminal();
            // A second lease is rejected until the first has been submitted and its output
            // drained.
            if (pendingInput is not null || inFlightInput is not null)
                throw new InvalidOperationException(
                    "An asynchronous MFT accepts only one input sample at a time.");

            pendingInput = sampleLease;
            // Without an earlier NeedInput, the lease waits here until the next NeedInput event
            // submits it.
            if (inputRequested) SubmitPendingInput();
        }
    }

    public void StopProcessing()
    {
        TerminalCleanup();
    }

    public void Dispose()
    {
        TerminalCleanup();
    }

    private void OnEvent(AsyncMftEvent mediaEvent)
    {
        try
        {
            lock (sync)
            {
                // A callback still outstanding when processing stopped is dropped, not reported.
                if (disposed) return;

                switch (mediaEvent.Kind)
                {
                    case AsyncMftEventKind.NeedInput:
                        inputRequested = true;
                        SubmitPendingInput();
                        break;

                    case AsyncMftEventKind.HaveOutput:
                        // A false result keeps the in-flight lease alive for a later HaveOutput.
                        if (drainOutput()) DisposeInFlightInput();
                        break;

                    case AsyncMftEventKind.Error:
                        // The throw lands in the catch below, which faults the driver and skips
                        // the re-arm.
                        throw mediaEvent.Error ??
                            new InvalidOperationException(
                                "The asynchronous MFT reported an error.");

                    case AsyncMftEventKind.Terminal:
                        TerminalCleanup();
                        // Returning skips the re-arm, so no further events are requested.
                        return;

                    default:
                        throw new InvalidOperationException(
                            "The asynchronous MFT event is invalid.");
                }
            }

            // Rearm takes the lock again and checks disposed, so a StopProcessing that ran after
            // the switch stops the chain of requests.
            Rearm();
        }
        catch (Exception exception)
        {
            faulted = true;
            TerminalCleanup();
            // The handler runs after cleanup, so it sees both leases already released; with no
            // handler the exception ends here.
            onFault?.Invoke(exception);
        }
    }

    private void SubmitPendingInput()
    {
        // Runs under the caller's lock. If nothing is submitted, inputRequested stays set so that
        // a later SetPendingInput can submit.
        if (inFlightInput is not null || pendingInput is null) return;

        var sample = pendingInput;
        pendingInput = null;
        submitInput(sample);
        // The lease counts as in flight, and the request as satisfied, only after submitInput
        // returns.
        inFlightInput = sample;
        inputRequested = false;
    }

    private void Rearm()
    {
        lock (sync)
            if (!disposed) eventSource.BeginGetEvent(OnEvent);
    }

    private void TerminalCleanup()
    {
        lock (sync)
        {
            // The first of StopProcessing, Dispose, a Terminal event or a fault does the cleanup;
            // later calls return here.
            if (disposed) return;
            disposed = true;
            pendingInput?.Dispose();
            pendingInput = null;
            inputRequested = false;
            DisposeInFlightInput();
        }
    }

    private void DisposeInFlightInput()
    {
        // Callers hold the lock; clearing the field keeps a later cleanup from disposing the same
        // lease again.
        inFlightInput?.Dispose();
        inFlightInput = null;
    }

    private void ThrowIfTerminal()
    {
        if (disposed || faulted) throw new InvalidOperationException(
            "The asynchronous MFT event driver is terminal.");
    }
}
