/*
 * Finds the registered video encoder that outputs H.264 and whose class ID matches the one in the
 * capabilities, activates it, and wraps it in a private encoder that turns NV12 samples into
 * encoded frames. Create hands the matching activation to the encoder, which then owns it and
 * releases it in Dispose. The encoder sets the output type before the input type and then sends
 * the begin-streaming messages. It then runs in one of two ways. It can work synchronously on the
 * caller's thread. Or it can work through an event driver that calls back into SubmitAsyncInput,
 * DrainAsyncOutput and FaultAsyncEncoding, with one lock guarding the single request in flight.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using DorreDor.Application.Video;
using ResultCode = Vortice.MediaFoundation.ResultCode;

namespace DorreDor.Infrastructure.Windows.Video;

public sealed class MediaFoundationH264EncoderNativeFactory : IMediaFoundationH264EncoderNativeFactory
{
    /// <summary>
    /// Passed as the enumeration flags only when the capabilities ask for hardware acceleration;
    /// otherwise zero is passed.
    /// </summary>
    private const uint MftEnumFlagHardware = 0x4;
    private static readonly Guid H264Subtype = VideoFormatGuids.H264;
    /// <summary>
    /// Subtype of the input media type that CreateVideoMediaType builds for the encoder.
    /// </summary>
    private static readonly Guid Nv12Subtype = new("3231564E-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Held so that GC.KeepAlive can keep it reachable until the native work in Create and in the
    /// encoder's Dispose has finished.
    /// </summary>
    private readonly MediaFoundationLifetime lifetime;
    private readonly MediaFoundationTransformModeConfigurator transformModeConfigurator;
    private readonly AsyncEncoderDiagnostics diagnostics;

    /// <summary>
    /// All three dependencies are required, and Create passes them unchanged to each encoder it
    /// builds.
    /// </summary>
    internal MediaFoundationH264EncoderNativeFactory(
        MediaFoundationLifetime lifetime,
        MediaFoundationTransformModeConfigurator transformModeConfigurator,
        AsyncEncoderDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(transformModeConfigurator);
        this.lifetime = lifetime;
        this.transformModeConfigurator = transformModeConfigurator;
        this.diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    /// <summary>
    /// Enumerates video encoders with H.264 output and builds the encoder on the first activation
    /// whose transform CLSID equals capabilities.MftClsid. Throws ArgumentException when no CLSID
    /// is set, and InvalidOperationException when no enumerated activation matches.
    /// </summary>
    public IMediaFoundationH264EncoderNative Create(
        VideoEncoderCapabilities capabilities,
        H264EncoderOptions options,
        ID3D11Device device)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(device);

        if (capabilities.MftClsid is not { } selected)
        {
            throw new ArgumentException("An MFT CLSID is required.", nameof(capabilities));
        }

        IMFActivate? selectedActivation = null;
        var activationsPointer = IntPtr.Zero;
        try
        {
            var info = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = H264Subtype,
            };
            var flags = capabilities.HardwareAccelerated
                ? MftEnumFlagHardware
                : 0u;
            // The call fills a native array of activation pointers, with count as its length, and
            // the finally block frees that array with FreeCoTaskMem.
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, null, info, out activationsPointer, out var count);

            for (var index = 0; index < count; index++)
            {
                // Entries are pointer-sized, so entry index sits at index * IntPtr.Size bytes; for
                // example, index 3 in a 64-bit process is read at offset 24. The checked cast
                // throws OverflowException instead of wrapping if the offset leaves int range.
                var candidateHandle = Marshal.ReadIntPtr(activationsPointer, checked((int)((uint)index * (uint)IntPtr.Size)));
                var candidate = new IMFActivate(candidateHandle);
                // Only the first match is kept; every other activation, including later ones with
                // the same CLSID, is disposed at once, so each wrapper is either kept or released.
                if (selectedActivation is null && IsSelectedHardwareActivation(candidate, selected))
                {
                    selectedActivation = candidate;
                }
                else
                {
                    candidate.Dispose();
                }
            }

            if (selectedActivation is null)
            {
                throw new InvalidOperationException($"The selected H.264 encoder MFT '{selected}' is no longer available.");
            }

            var encoder = new MediaFoundationH264EncoderNative(
                selectedActivation,
                options,
                device,
                lifetime,
                transformModeConfigurator,
                diagnostics);
            // Clearing the local hands ownership to the encoder, so the finally block does not
            // dispose the activation the encoder now holds.
            selectedActivation = null;
            return encoder;
        }
        finally
        {
            selectedActivation?.Dispose();
            if (activationsPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(activationsPointer);
            }

            // Keeps the lifetime object reachable until the enumeration and cleanup above are
            // done.
            GC.KeepAlive(lifetime);
        }
    }

    /// <summary>
    /// Reads the transform CLSID attribute of an activation and compares it with the selected
    /// CLSID. Any failure while reading, such as a missing attribute, counts as no match, so
    /// enumeration moves on to the next candidate.
    /// </summary>
    private static bool IsSelectedHardwareActivation(IMFActivate activation, Guid selectedClsid)
    {
        try
        {
            return activation.GetGUID(TransformAttributeKeys.MftTransformClsidAttribute) == selectedClsid;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Owns one activated transform and, when the setup succeeds or is needed, a DXGI device
    /// manager and the asynchronous event machinery; Dispose releases all of them.
    /// </summary>
    private sealed class MediaFoundationH264EncoderNative : IMediaFoundationH264EncoderNative
    {
        /// <summary>
        /// Bit masks that DrainOutput tests against the stream-info flags, the process-output
        /// status and each output buffer's status.
        /// </summary>
        private const int OutputStreamProvidesSamples = 0x100;
        private const int ProcessOutputStatusNewStreams = 0x100;
        private const int OutputDataBufferFormatChange = 0x100;
        private const int OutputDataBufferNoSample = 0x300;
        /// <summary>
        /// Set as the profile attribute on the H.264 output type only.
        /// </summary>
        private const uint H264ProfileMain = 77u;
        private readonly IMFActivate activation;
        private readonly AsyncEncoderDiagnostics diagnostics;
        private readonly int width;
        private readonly int height;
        private readonly MediaFoundationLifetime lifetime;
        /// <summary>
        /// Guards asyncCompletion and asyncFrames, which the caller of EncodeAsynchronously and the
        /// driver callbacks share.
        /// </summary>
        private readonly object asyncSync = new();
        private IMFTransform? transform;
        private IMFDXGIDeviceManager? deviceManager;
        private IMFMediaEventGenerator? eventGenerator;
        private MediaFoundationAsyncEventSource? asyncEventSource;
        private AsyncMftEventDriver? asyncEventDriver;
        /// <summary>
        /// Non-null only while an asynchronous input is in flight; while it is set, another
        /// asynchronous Encode throws.
        /// </summary>
        private TaskCompletionSource<IReadOnlyList<EncodedVideoFrame>>? asyncCompletion;
        private List<EncodedVideoFrame>? asyncFrames;
        /// <summary>
        /// Dispose sets this to 1 once through Interlocked.Exchange, and Encode reads it to reject
        /// use after disposal.
        /// </summary>
        private int disposed;

        /// <summary>
        /// Activates the transform and configures it in a fixed order: mode, optional D3D manager,
        /// output type, input type, then the streaming messages. Any failure disposes the partly
        /// built encoder and rethrows.
        /// </summary>
        public MediaFoundationH264EncoderNative(
            IMFActivate activation,
            H264EncoderOptions options,
            ID3D11Device device,
            MediaFoundationLifetime lifetime,
            MediaFoundationTransformModeConfigurator transformModeConfigurator,
            AsyncEncoderDiagnostics diagnostics)
        {
            this.activation = activation;
            this.lifetime = lifetime;
            this.diagnostics = diagnostics;
            width = options.Width;
            height = options.Height;
            try
            {
                try
                {
                    activation.ActivateObject<IMFTransform>(typeof(IMFTransform).GUID, out var activatedTransform);
                    transform = activatedTransform ?? throw new InvalidOperationException("The selected MFT did not return an IMFTransform.");
                }
                catch (Exception exception)
                {
                    throw WrapInitializationFailure("encoder activation", exception);
                }

                // The returned mode decides, at the end of setup, whether the asynchronous event
                // driver is created.
                var mode = transformModeConfigurator.Configure(transform);

                try
                {
                    // Any failure while setting up the device manager is swallowed: the manager is
                    // released and set to null, and setup continues.
                    deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
                    deviceManager.ResetDevice(device);
                    transform.ProcessMessage(TMessageType.SetD3DManager, ToUIntPtr(deviceManager.NativePointer));
                }
                catch
                {
                    deviceManager?.Dispose();
                    deviceManager = null;
                }

                try
                {
                    // The output type is set first and carries the bitrate and profile; the input
                    // type then uses the NV12 subtype with the same size and frame rate.
                    using var outputType = CreateVideoMediaType(H264Subtype, options, includeBitrate: true);
                    transform.SetOutputType(0, outputType, 0);
                }
                catch (Exception exception)
                {
                    throw WrapInitializationFailure("H.264 output type configuration", exception);
                }

                try
                {
                    using var inputType = CreateVideoMediaType(Nv12Subtype, options, includeBitrate: false);
                    transform.SetInputType(0, inputType, 0);
                }
                catch (Exception exception)
                {
                    throw WrapInitializationFailure("NV12 input type configuration", exception);
                }

                // Sent only after both types are set; Dispose later sends the matching end
                // messages.
                transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
                transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

                if (mode.IsAsynchronous)
                {
                    // The event generator is obtained by a raw QueryInterface on the transform and
                    // wrapped in the event source the driver reads. The driver's three callbacks
                    // are this encoder's submit, drain and fault methods.
                    eventGenerator = QueryEventGenerator(transform);
                    asyncEventSource = new MediaFoundationAsyncEventSource(eventGenerator, diagnostics);
                    asyncEventDriver = new AsyncMftEventDriver(
                        asyncEventSource,
                        SubmitAsyncInput,
                        DrainAsyncOutput,
                        FaultAsyncEncoding);
                }
            }
            catch
            {
                // Dispose tolerates null fields, so it releases whatever was created before the
                // failure.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The body runs only on the first call; later calls return at once. A pending asynchronous
        /// Encode is first failed with ObjectDisposedException. The event driver, source and
        /// generator are then stopped and released before the shutdown messages reach the
        /// transform.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            CompleteAsyncFailure(new ObjectDisposedException(nameof(MediaFoundationH264EncoderNative)));

            asyncEventDriver?.StopProcessing();
            asyncEventDriver?.Dispose();
            asyncEventDriver = null;
            asyncEventSource?.Dispose();
            asyncEventSource = null;
            eventGenerator?.Dispose();
            eventGenerator = null;

            // Each message is tried on its own, and errors are ignored so that the release below
            // still runs.
            TryProcessMessage(TMessageType.NotifyEndOfStream);
            TryProcessMessage(TMessageType.NotifyEndStreaming);
            TryProcessMessage(TMessageType.CommandFlush);
            TryProcessMessage(TMessageType.NotifyReleaseResources);

            // Nested finally blocks ensure that the device manager release, the activation's
            // ShutdownObject and the activation's own release all still run when an earlier step
            // throws.
            try
            {
                transform?.Dispose();
            }
            finally
            {
                transform = null;
                try
                {
                    deviceManager?.Dispose();
                }
                finally
                {
                    deviceManager = null;
                    try
                    {
                        activation.ShutdownObject();
                    }
                    finally
                    {
                        activation.Dispose();
                        GC.KeepAlive(lifetime);
                    }
                }
            }
        }

        /// <summary>
        /// In synchronous mode, submits the sample and returns every frame drained afterwards,
        /// which may be an empty list. In asynchronous mode it delegates to EncodeAsynchronously.
        /// </summary>
        public IReadOnlyList<EncodedVideoFrame> Encode(IMFSample sample)
        {
            ArgumentNullException.ThrowIfNull(sample);
            ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
            // The transform is checked as well as the flag, since Dispose clears it.
            var activeTransform = transform ?? throw new ObjectDisposedException(nameof(MediaFoundationH264EncoderNative));
            if (asyncEventDriver is not null)
            {
                return EncodeAsynchronously(sample);
            }

            var outputFrames = new List<EncodedVideoFrame>();
            try
            {
                // Each not-accepting rejection drains pending output, and then the same sample is
                // retried. The loop ends only when ProcessInput succeeds or throws some other
                // error.
                while (true)
                {
                    try
                    {
                        diagnostics.ProcessInputAttempted();
                        activeTransform.ProcessInput(0, sample, 0);
                        diagnostics.ProcessInputSucceeded();
                        break;
                    }
                    catch (SharpGenException exception) when (exception.HResult == (int)ResultCode.Notaccepting)
                    {
                        DrainOutput(activeTransform, outputFrames, diagnostics, width, height);
                    }
                }

                DrainOutput(activeTransform, outputFrames, diagnostics, width, height);
                return outputFrames;
            }
            catch (SharpGenException exception) when (exception.HResult == (int)ResultCode.TransformStreamChange)
            {
                // A stream-change result from input or from draining is counted as a failed input
                // and rethrown as VideoEncodeException carrying the HRESULT.
                diagnostics.ProcessInputFailed();
                throw new VideoEncodeException("output format change", exception.HResult, exception);
            }
        }

        /// <summary>
        /// Registers a fresh frame list and completion source under the lock and passes the sample
        /// to the driver as a lease. It then blocks the calling thread until DrainAsyncOutput
        /// delivers frames, or until a fault or Dispose sets an exception.
        /// </summary>
        private IReadOnlyList<EncodedVideoFrame> EncodeAsynchronously(IMFSample sample)
        {
            Task<IReadOnlyList<EncodedVideoFrame>> completionTask;
            lock (asyncSync)
            {
                if (asyncCompletion is not null)
                {
                    throw new InvalidOperationException("An asynchronous MFT input is already in flight.");
                }
                asyncFrames = [];
                // RunContinuationsAsynchronously keeps continuations from running inline on the
                // thread that completes the task.
                asyncCompletion = new TaskCompletionSource<IReadOnlyList<EncodedVideoFrame>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                completionTask = asyncCompletion.Task;
                try
                {
                    asyncEventDriver?.SetPendingInput(new AsyncSampleLease(sample));
                }
                catch
                {
                    // If the driver rejects the input, the request state is cleared so that the
                    // next call is not refused.
                    asyncFrames = null;
                    asyncCompletion = null;
                    throw;
                }
            }

            // GetResult rethrows a stored exception directly instead of wrapping it in
            // AggregateException.
            return completionTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The driver calls this with the lease given to SetPendingInput. It unwraps the sample,
        /// feeds it to stream 0, and records success or failure before any rethrow.
        /// </summary>
        private void SubmitAsyncInput(IDisposable lease)
        {
            if (lease is not AsyncSampleLease asyncLease)
            {
                throw new InvalidOperationException("The asynchronous MFT received an invalid input lease.");
            }
            diagnostics.ProcessInputAttempted();

            try
            {
                (transform ?? throw new ObjectDisposedException(nameof(MediaFoundationH264EncoderNative))).ProcessInput(
                    0,
                    asyncLease.Sample,
                    0);
                diagnostics.ProcessInputSucceeded();
            }
            catch
            {
                diagnostics.ProcessInputFailed();
                throw;
            }
        }

        /// <summary>
        /// The driver calls this to collect output for the pending request. It drains until the
        /// first produced frame or an empty output, detaches the request under the lock, and
        /// completes it outside the lock. It throws when no request is pending.
        /// </summary>
        private bool DrainAsyncOutput()
        {
            List<EncodedVideoFrame> frames;
            lock (asyncSync)
            {
                frames = asyncFrames ?? throw new InvalidOperationException("The asynchronous MFT has no pending output collection.");
            }
            diagnostics.ProcessOutputAttempted();

            DrainOutput(
                transform ?? throw new ObjectDisposedException(nameof(MediaFoundationH264EncoderNative)),
                frames,
                diagnostics,
                width,
                height,
                stopAfterFirstOutput: true);

            TaskCompletionSource<IReadOnlyList<EncodedVideoFrame>>? completion;
            lock (asyncSync)
            {
                completion = asyncCompletion;
                asyncCompletion = null;
                asyncFrames = null;
            }
            // If a fault or Dispose has already detached the request, completion is null and
            // nothing is set.
            completion?.TrySetResult(frames);
            return true;
        }

        /// <summary>
        /// Driver fault callback: records the fault and fails the pending request, if there is one,
        /// with the driver's exception.
        /// </summary>
        private void FaultAsyncEncoding(Exception exception)
        {
            diagnostics.Faulted();
            CompleteAsyncFailure(exception);
        }

        /// <summary>
        /// Detaches the pending request under the lock and fails it outside the lock; when nothing
        /// is pending, it does nothing.
        /// </summary>
        private void CompleteAsyncFailure(Exception exception)
        {
            TaskCompletionSource<IReadOnlyList<EncodedVideoFrame>>? completion;
            lock (asyncSync)
            {
                completion = asyncCompletion;
                asyncCompletion = null;
                asyncFrames = null;
            }

            completion?.TrySetException(exception);
        }

        /// <summary>
        /// Repeatedly asks stream 0 for output and appends each encoded frame. It stops when the
        /// transform needs more input, or, when stopAfterFirstOutput is set, after one output or
        /// one empty result. A new-stream or format-change status is thrown as
        /// VideoEncodeException.
        /// </summary>
        private static void DrainOutput(
            IMFTransform activeTransform,
            List<EncodedVideoFrame> outputFrames,
            AsyncEncoderDiagnostics diagnostics,
            int width,
            int height,
            bool stopAfterFirstOutput = false)
        {
            while (true)
            {
                var info = activeTransform.GetOutputStreamInfo(0);
                // When the transform does not supply its own samples, each pass allocates a sample
                // with a memory buffer of the stream-info size, and the finally block releases it.
                var providesSamples = (info.Flags & OutputStreamProvidesSamples) != 0;
                IMFSample? allocatedSample = null;
                try
                {
                    if (!providesSamples)
                    {
                        allocatedSample = MediaFactory.MFCreateSample();
                        // The local buffer is disposed at the end of this block, after it has been
                        // added to the sample.
                        using var buffer = MediaFactory.MFCreateMemoryBuffer(info.Size);
                        allocatedSample.AddBuffer(buffer);
                    }

                    var data = new OutputDataBuffer { StreamID = 0, Sample = allocatedSample };
                    ProcessOutputStatus outputStatus;
                    try
                    {
                        diagnostics.ProcessOutputAttempted();
                        activeTransform.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out outputStatus);
                    }
                    catch (SharpGenException exception) when (exception.HResult == (int)ResultCode.TransformNeedMoreInput)
                    {
                        // Needing more input is the normal end of a drain, not an error.
                        diagnostics.ProcessOutputNeedMoreInput();
                        break;
                    }
                    catch
                    {
                        diagnostics.ProcessOutputFailed();
                        throw;
                    }

                    if (((int)outputStatus & ProcessOutputStatusNewStreams) != 0
                        || (data.Status & OutputDataBufferFormatChange) != 0)
                    {
                        throw new VideoEncodeException("output format change", (int)ResultCode.TransformStreamChange, null);
                    }
                    // A buffer flagged as having no sample is skipped: the loop asks again, or
                    // ends when in single-output mode.
                    if ((data.Status & OutputDataBufferNoSample) != 0)
                    {
                        if (stopAfterFirstOutput)
                        {
                            break;
                        }
                        continue;
                    }

                    var outputSample = data.Sample ?? throw new VideoEncodeException("output sample acquisition", unchecked((int)0x80004005), null);
                    try
                    {
                        outputFrames.Add(CreateEncodedFrame(outputSample, width, height));
                        diagnostics.ProcessOutputProduced();
                    }
                    finally
                    {
                        // Samples supplied by the transform are released here; allocated ones are
                        // released by the outer finally.
                        if (providesSamples)
                        {
                            outputSample.Dispose();
                        }
                    }
                    if (stopAfterFirstOutput)
                    {
                        break;
                    }
                }
                finally
                {
                    allocatedSample?.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the sample data into a managed array while the contiguous buffer is locked. The
        /// clean-point attribute becomes the key-frame flag, which is false when the attribute is
        /// missing or unreadable. The frame gets the sample time and the configured dimensions.
        /// </summary>
        private static EncodedVideoFrame CreateEncodedFrame(IMFSample sample, int width, int height)
        {
            using var contiguous = sample.ConvertToContiguousBuffer();
            contiguous.Lock(out var pointer, out _, out var length);
            try
            {
                var bytes = new byte[length];
                Marshal.Copy(pointer, bytes, 0, length);
                bool keyFrame;
                try
                {
                    keyFrame = sample.GetUInt32(SampleAttributeKeys.CleanPoint) != 0;
                }
                catch
                {
                    keyFrame = false;
                }

                return new EncodedVideoFrame(
                    VideoCodec.H264,
                    sample.SampleTime,
                    keyFrame,
                    bytes,
                    width,
                    height);
            }
            finally
            {
                contiguous.Unlock();
            }
        }

        /// <summary>
        /// Builds a progressive video type with a 1:1 pixel aspect ratio and the options' frame
        /// rate over 1. Bitrate and profile are added only when includeBitrate is true, which is
        /// the case for the output type.
        /// </summary>
        private static IMFMediaType CreateVideoMediaType(Guid subtype, H264EncoderOptions options, bool includeBitrate)
        {
            var mediaType = MediaFactory.MFCreateMediaType();
            mediaType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            mediaType.Set(MediaTypeAttributeKeys.Subtype, subtype);
            mediaType.Set(MediaTypeAttributeKeys.FrameSize, PackUInt32Pair((uint)options.Width, (uint)options.Height));
            mediaType.Set(MediaTypeAttributeKeys.FrameRate, PackUInt32Pair((uint)options.FramesPerSecond, 1u));
            mediaType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackUInt32Pair(1u, 1u));
            mediaType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            mediaType.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
            if (includeBitrate)
            {
                mediaType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)options.Bitrate);
                mediaType.Set(MediaTypeAttributeKeys.Mpeg2Profile, H264ProfileMain);
            }

            return mediaType;
        }

        /// <summary>
        /// COM failures keep their HRESULT in a VideoEncodeException that names the stage; other
        /// exceptions become InvalidOperationException, with the stage and the original message.
        /// </summary>
        private static Exception WrapInitializationFailure(string stage, Exception exception)
        {
            return exception is SharpGenException sharpGenException
                ? new VideoEncodeException(stage, sharpGenException.HResult, sharpGenException)
                : new InvalidOperationException($"Video encoder initialization failed during {stage}: {exception.Message}", exception);
        }

        /// <summary>
        /// Does nothing once transform is null.
        /// </summary>
        private void TryProcessMessage(TMessageType message)
        {
            try
            {
                transform?.ProcessMessage(message, UIntPtr.Zero);
            }
            catch
            {
                // Drain and notify messages are advisory at shutdown. They must never preempt resource release.
            }
        }

        /// <summary>
        /// Puts the first value in the upper 32 bits and the second in the lower 32 bits; for
        /// example, a 1920 by 1080 frame size packs to 1920 * 2^32 + 1080 = 8246337209400.
        /// </summary>
        private static ulong PackUInt32Pair(uint high, uint low) => ((ulong)high << 32) | low;
        /// <summary>
        /// Reinterprets the pointer bits as unsigned so that ProcessMessage can take the pointer as
        /// its parameter.
        /// </summary>
        private static nuint ToUIntPtr(nint pointer) => unchecked((nuint)pointer);
        /// <summary>
        /// Wraps a sample for the driver's pending-input slot; disposing the lease leaves the
        /// sample untouched.
        /// </summary>
        private sealed class AsyncSampleLease(IMFSample sample) : IDisposable
        {
            public IMFSample Sample { get; } = sample;
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Asks the transform's native object for IMFMediaEventGenerator. An error HRESULT is
        /// thrown as an exception, and a null pointer as InvalidOperationException. The new
        /// reference is released if wrapping it throws.
        /// </summary>
        private static IMFMediaEventGenerator QueryEventGenerator(IMFTransform activeTransform)
        {
            var interfaceId = typeof(IMFMediaEventGenerator).GUID;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(activeTransform.NativePointer, in interfaceId, out var pointer));
            if (pointer == IntPtr.Zero)
            {
                throw new InvalidOperationException("The asynchronous MFT does not expose IMFMediaEventGenerator.");
            }

            try
            {
                return new IMFMediaEventGenerator(pointer);
            }
            catch
            {
                Marshal.Release(pointer);
                throw;
            }
        }
    }
}
