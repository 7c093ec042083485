/*
 * Converts a BGRA Direct3D 11 texture into an NV12 texture with the D3D11 video processor. The
 * factory builds one processor per device and passes it the shared diagnostics. The constructor
 * obtains the video device and the immediate context's video context. Convert first makes sure the
 * enumerator and processor match the frame size. It then copies the source into a new BGRA
 * texture, creates input and output views over that copy and the destination, and hands everything
 * to Direct3D11WinRtInterop.ConvertBgraToNv12. The class has no lock of its own, and Convert
 * rewrites the cached pipeline fields, so calls must not overlap.
 */
using System;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Every processor this factory creates reports failures into the diagnostics instance passed to
/// its constructor.
/// </summary>
internal sealed class D3D11VideoProcessorBgraToNv12ProcessorFactory :
    ID3D11BgraToNv12ProcessorFactory
{
    private readonly AsyncEncoderDiagnostics diagnostics;

    public D3D11VideoProcessorBgraToNv12ProcessorFactory(AsyncEncoderDiagnostics diagnostics)
    {
        this.diagnostics = diagnostics;
    }

    public ID3D11BgraToNv12Processor Create(ID3D11Device device)
    {
        return new D3D11VideoProcessorBgraToNv12Processor(device, diagnostics);
    }
}

/// <summary>
/// Each conversion records the failing stage in diagnostics before rethrowing, so callers can tell
/// which native step failed.
/// </summary>
internal sealed class D3D11VideoProcessorBgraToNv12Processor : ID3D11BgraToNv12Processor
{
    private readonly ID3D11Device device;
    private readonly AsyncEncoderDiagnostics diagnostics;
    private readonly ID3D11VideoDevice videoDevice;
    private readonly ID3D11VideoContext videoContext;
    /// <summary>
    /// The enumerator and processor are cached and built for the size held in width and height.
    /// They start as null and zero, so the first Convert always builds them.
    /// </summary>
    private ID3D11VideoProcessorEnumerator? enumerator;
    private ID3D11VideoProcessor? videoProcessor;
    private int width;
    private int height;
    private int disposed;

    public D3D11VideoProcessorBgraToNv12Processor(
        ID3D11Device device,
        AsyncEncoderDiagnostics diagnostics)
    {
        this.device = device;
        this.diagnostics = diagnostics;
        // The two queries are wrapped separately so diagnostics can tell a missing video device
        // apart from a missing video context.
        try
        {
            videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoDeviceQuery, exception);
            throw;
        }
        try
        {
            videoContext = device.ImmediateContext.QueryInterface<ID3D11VideoContext>();
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoContextQuery, exception);
            throw;
        }
    }

    public void Convert(
        ID3D11Texture2D sourceTexture,
        ID3D11Texture2D destinationTexture,
        ScreenFrameMetadata metadata)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // This must run before the views are created, because both views are made against the
        // current enumerator.
        EnsurePipeline(metadata.Width, metadata.Height);
        // A fresh BGRA copy of the source is made per frame and disposed when Convert returns.
        using var videoInput = CreateVideoInputTexture(metadata);
        try
        {
            // CopyResource requires the source to match the copy's size and format; metadata is
            // assumed to describe the source texture.
            device.ImmediateContext.CopyResource(videoInput, sourceTexture);
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoInputCopy, exception);
            throw;
        }
        // Using declarations dispose in reverse order at method exit: outputView first, then
        // inputView, then videoInput.
        using var inputView = CreateInputView(videoInput);
        using var outputView = CreateOutputView(destinationTexture);
        try
        {
            // The null-forgiving operator holds because EnsurePipeline either leaves
            // videoProcessor set or throws before this line.
            Direct3D11WinRtInterop.ConvertBgraToNv12(
                videoContext,
                videoProcessor!,
                inputView,
                outputView);
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(
                ConversionStage.NativeConverterComposition,
                exception);
            throw;
        }
    }

    /// <summary>
    /// The copy target matches the metadata size in BGRA with a RenderTarget binding; a 1920x1080
    /// frame gets a 1920x1080 B8G8R8A8 texture.
    /// </summary>
    private ID3D11Texture2D CreateVideoInputTexture(ScreenFrameMetadata metadata)
    {
        try
        {
            var description = new Texture2DDescription
            {
                Width = (uint)metadata.Width,
                Height = (uint)metadata.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget
            };
            return device.CreateTexture2D(description);
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoInputResourceCreate, exception);
            throw;
        }
    }

    /// <summary>
    /// Processor objects are released before the enumerator, then the video interfaces; the device
    /// passed to the constructor is not disposed here.
    /// </summary>
    public void Dispose()
    {
        // Runs once; later calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        videoProcessor?.Dispose();
        enumerator?.Dispose();
        videoContext.Dispose();
        videoDevice.Dispose();
    }

    private void EnsurePipeline(int newWidth, int newHeight)
    {
        // The enumerator and processor are rebuilt only when the frame size changes; the same size
        // reuses them.
        if (enumerator is not null && width == newWidth && height == newHeight) return;
        // The old objects are disposed and nulled before the rebuild, so a throw below never
        // leaves a stale processor paired with new dimensions.
        videoProcessor?.Dispose();
        enumerator?.Dispose();
        videoProcessor = null;
        enumerator = null;

        // Input and output sizes are equal, so the processor converts format without scaling;
        // 1280x720 in gives 1280x720 out. Both rates are fixed at 60/1.
        var description = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(60, 1),
            InputWidth = (uint)newWidth,
            InputHeight = (uint)newHeight,
            OutputFrameRate = new Rational(60, 1),
            OutputWidth = (uint)newWidth,
            OutputHeight = (uint)newHeight,
            Usage = VideoUsage.PlaybackNormal
        };
        try
        {
            // CheckError turns a failing HRESULT into an exception, which the catch records as the
            // enumerator stage.
            videoDevice.CreateVideoProcessorEnumerator(ref description, out var currentEnumerator).CheckError();
            enumerator = currentEnumerator;
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoEnumerator, exception);
            throw;
        }
        try
        {
            // Index 0 selects the enumerator's first rate-conversion capability.
            videoDevice.CreateVideoProcessor(enumerator, 0, out var currentProcessor).CheckError();
            videoProcessor = currentProcessor;
            // Size is stored only after both objects exist, so a failed rebuild is retried on the
            // next frame.
            width = newWidth;
            height = newHeight;
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoProcessor, exception);
            // A processor failure also drops the new enumerator, keeping the null check in the
            // early return accurate.
            enumerator?.Dispose();
            enumerator = null;
            throw;
        }
    }

    /// <summary>
    /// The view is created each frame against the current enumerator, because the input texture is
    /// new for every call.
    /// </summary>
    private ID3D11VideoProcessorInputView CreateInputView(ID3D11Texture2D sourceTexture)
    {
        var viewDescription = new VideoProcessorInputViewDescription
        {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D
        };
        try
        {
            videoDevice.CreateVideoProcessorInputView(
                sourceTexture,
                enumerator!,
                viewDescription,
                out var view).CheckError();
            return view;
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoInputView, exception);
            throw;
        }
    }

    /// <summary>
    /// The output view is rebuilt per call because successive calls can pass different pooled
    /// destination textures.
    /// </summary>
    private ID3D11VideoProcessorOutputView CreateOutputView(ID3D11Texture2D nv12Texture)
    {
        var viewDescription = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D
        };
        try
        {
            videoDevice.CreateVideoProcessorOutputView(
                nv12Texture,
                enumerator!,
                viewDescription,
                out var view).CheckError();
            return view;
        }
        catch (Exception exception)
        {
            diagnostics.RecordConversionFailure(ConversionStage.VideoOutputView, exception);
            throw;
        }
    }
}
