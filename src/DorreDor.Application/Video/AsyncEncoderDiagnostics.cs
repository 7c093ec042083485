namespace DorreDor.Application.Video;

/// <summary>
/// The steps of the GPU BGRA-to-NV12 conversion, as recorded when one of them fails.
/// </summary>
public enum ConversionStage
{
    SourceTextureAcquire,
    VideoDeviceQuery,
    VideoContextQuery,
    VideoEnumerator,
    VideoProcessor,
    VideoInputResourceCreate,
    VideoInputCopy,
    VideoInputView,
    VideoOutputView,
    NativeConverterResourceCreate,
    NativeConverterComposition
}

public sealed record AsyncEncoderDiagnosticsSnapshot(
    long BeginGetEventCount,
    long NeedInputCount,
    long HaveOutputCount,
    long OtherEventCount,
    long FaultedCount,
    long SampleCreatedCount,
    long ProcessInputAttemptedCount,
    long ProcessInputSucceededCount,
    long ProcessInputFailedCount,
    long ProcessOutputAttemptedCount,
    long ProcessOutputNeedMoreInputCount,
    long ProcessOutputFailedCount,
    long ProcessOutputProducedCount,
    ConversionStage? LastConversionFailureStage,
    Exception? LastConversionFailure);

/// <summary>
/// Counts the encoder pipeline's events from any thread; Snapshot reads them all at once.
/// </summary>
public sealed class AsyncEncoderDiagnostics
{
    private readonly object sync = new();
    private long beginGetEvent;
    private long needInput;
    private long haveOutput;
    private long otherEvent;
    private long faulted;
    private long sampleCreated;
    private long processInputAttempted;
    private long processInputSucceeded;
    private long processInputFailed;
    private long processOutputAttempted;
    private long processOutputNeedMoreInput;
    private long processOutputFailed;
    private long processOutputProduced;
    private (ConversionStage Stage, Exception Error)? lastConversionFailure;

    public void BeginGetEvent() => Interlocked.Increment(ref beginGetEvent);

    public void NeedInput() => Interlocked.Increment(ref needInput);

    public void HaveOutput() => Interlocked.Increment(ref haveOutput);

    public void OtherEvent() => Interlocked.Increment(ref otherEvent);

    public void Faulted() => Interlocked.Increment(ref faulted);

    public void SampleCreated() => Interlocked.Increment(ref sampleCreated);

    public void ProcessInputAttempted() => Interlocked.Increment(ref processInputAttempted);

    public void ProcessInputSucceeded() => Interlocked.Increment(ref processInputSucceeded);

    public void ProcessInputFailed() => Interlocked.Increment(ref processInputFailed);

    public void ProcessOutputAttempted() => Interlocked.Increment(ref processOutputAttempted);

    public void ProcessOutputNeedMoreInput() => Interlocked.Increment(ref processOutputNeedMoreInput);

    public void ProcessOutputFailed() => Interlocked.Increment(ref processOutputFailed);

    public void ProcessOutputProduced() => Interlocked.Increment(ref processOutputProduced);

    public void RecordConversionFailure(ConversionStage stage, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        lock (sync) lastConversionFailure = (stage, exception);
    }

    public AsyncEncoderDiagnosticsSnapshot Snapshot()
    {
        (ConversionStage Stage, Exception Error)? failure;
        lock (sync) failure = lastConversionFailure;
        return new AsyncEncoderDiagnosticsSnapshot(
            Interlocked.Read(ref beginGetEvent),
            Interlocked.Read(ref needInput),
            Interlocked.Read(ref haveOutput),
            Interlocked.Read(ref otherEvent),
            Interlocked.Read(ref faulted),
            Interlocked.Read(ref sampleCreated),
            Interlocked.Read(ref processInputAttempted),
            Interlocked.Read(ref processInputSucceeded),
            Interlocked.Read(ref processInputFailed),
            Interlocked.Read(ref processOutputAttempted),
            Interlocked.Read(ref processOutputNeedMoreInput),
            Interlocked.Read(ref processOutputFailed),
            Interlocked.Read(ref processOutputProduced),
            failure?.Stage,
            failure?.Error);
    }
}
