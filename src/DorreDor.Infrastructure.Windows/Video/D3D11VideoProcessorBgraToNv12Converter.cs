/*
 * Converts captured D3D11 BGRA frames into pooled NV12 textures on a leased device. The
 * constructor leases the device and builds a processor and a texture pool on it; a one-slot
 * semaphore lets one conversion or disposal run at a time. ConvertAsync validates dimensions,
 * borrows a pool texture and acquires the source texture. The processor then writes into the
 * pooled texture, which goes back to the caller, who returns it to the pool by disposing it. A
 * failure while acquiring the source or converting shuts the converter down for good.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;

namespace DorreDor.Infrastructure.Windows.Video;

public sealed class D3D11VideoProcessorBgraToNv12Converter : IGpuBgraToNv12Converter
{
    private readonly IDirect3D11DeviceLease deviceLease;
    private readonly ID3D11BgraToNv12Processor processor;
    private readonly INv12TexturePool texturePool;
    private readonly AsyncEncoderDiagnostics diagnostics;
    /// <summary>
    /// DisposeAsync waits on this too, so resources are not freed while a conversion holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// 0 while usable, 1 once disposed; written with Interlocked, read with Volatile.
    /// </summary>
    private int disposed;

    internal D3D11VideoProcessorBgraToNv12Converter(
        IDirect3D11DeviceProvider deviceProvider,
        ID3D11BgraToNv12ProcessorFactory processorFactory,
        INv12TexturePoolFactory texturePoolFactory,
        AsyncEncoderDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(deviceProvider);
        ArgumentNullException.ThrowIfNull(processorFactory);
        ArgumentNullException.ThrowIfNull(texturePoolFactory);
        ArgumentNullException.ThrowIfNull(diagnostics);
        this.diagnostics = diagnostics;
        deviceLease = deviceProvider.Acquire();
        try
        {
            processor = processorFactory.Create(deviceLease.NativeDevice);
            texturePool = texturePoolFactory.Create(deviceLease.NativeDevice);
        }
        catch
        {
            // A failing factory leaves no object to dispose later, so the lease is released here.
            deviceLease.Dispose();
            throw;
        }
    }

    public async ValueTask<IGpuNv12Frame?> ConvertAsync(
        ICapturedFrame frame,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Checked before waiting to fail fast, and again after the gate, because disposal may
        // happen during the wait.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (frame is not ID3D11TextureFrame textureFrame)
            throw new ArgumentException(
                "The frame must expose a Windows D3D11 texture.",
                nameof(frame));

        var metadata = frame.Metadata;
        // Runs before the gate, so bad dimensions are rejected without waiting and without
        // touching the pool.
        ValidateDimensions(metadata);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            if (!texturePool.TryAcquire(metadata, out var poolFrame) ||
                poolFrame is null)
            {
                // With every pooled texture lent out, the caller gets null instead of waiting.
                return null;
            }

            try
            {
                ID3D11Texture2D source;
                try
                {
                    source = textureFrame.AcquireTexture();
                }
                catch (Exception exception)
                {
                    // A source failure is recorded under its own stage, then rethrown into the
                    // catch below.
                    diagnostics.RecordConversionFailure(
                        ConversionStage.SourceTextureAcquire,
                        exception);
                    throw;
                }

                // The source texture is disposed as soon as conversion returns; the destination
                // stays open, since the caller now owns it.
                using (source)
                {
                    processor.Convert(source, poolFrame.NativeTexture, metadata);
                }

                return poolFrame;
            }
            catch
            {
                // The borrowed slot is returned first, then the converter marks itself disposed
                // and frees its resources, so later calls throw ObjectDisposedException.
                poolFrame.Dispose();
                Interlocked.Exchange(ref disposed, 1);
                try
                {
                    DisposeResources();
                }
                catch
                {
                    // Releasing the original conversion failure remains the actionable diagnostic.
                }

                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; this also returns at once when a failed conversion has
        // already freed the resources.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Waiting on the gate lets a running conversion finish before its resources are freed.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            DisposeResources();
        }
        finally
        {
            gate.Release();
            gate.Dispose();
        }
    }

    /// <summary>
    /// Nested finally blocks dispose the pool and the device lease even if an earlier dispose
    /// throws; the lease goes last because the other two were built on its device.
    /// </summary>
    private void DisposeResources()
    {
        try
        {
            processor.Dispose();
        }
        finally
        {
            try
            {
                texturePool.Dispose();
            }
            finally
            {
                deviceLease.Dispose();
            }
        }
    }

    private static void ValidateDimensions(
        ScreenFrameMetadata metadata)
    {
        // NV12 stores chroma at half resolution in both directions, so both sides must be even:
        // 1280x720 passes, 1280x721 throws.
        if (metadata.Width <= 0 ||
            metadata.Height <= 0 ||
            metadata.Width % 2 != 0 ||
            metadata.Height % 2 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(metadata),
                "NV12 conversion requires positive, even frame dimensions.");
        }
    }
}
