/*
 * Lends out a fixed number of NV12 render-target textures per frame size as disposable frames. All
 * textures of one size form a generation. A frame of different dimensions retires the current
 * generation and builds a new one of capacity textures. A retired generation's textures are
 * disposed only after every frame borrowed from it is returned; this is checked on each release,
 * on each new generation and on pool disposal. When every slot is lent, TryAcquire returns false
 * instead of waiting or growing. One lock guards slot flags, counts and both generation
 * references.
 */
using Vortice.DXGI;
using Vortice.Direct3D11;
using DorreDor.Application.Capture;
using DorreDor.Application.Video;
using DorreDor.Infrastructure.Windows.Capture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DorreDor.Infrastructure.Windows.Video;

internal sealed class D3D11Nv12TexturePoolFactory : INv12TexturePoolFactory
{
    /// <summary>
    /// With three slots, at most three frames of one size can be outstanding before TryAcquire
    /// returns false.
    /// </summary>
    private const int DefaultCapacity = 3;
    private readonly AsyncEncoderDiagnostics diagnostics;

    public D3D11Nv12TexturePoolFactory(AsyncEncoderDiagnostics diagnostics)
    {
        this.diagnostics = diagnostics;
    }

    public INv12TexturePool Create(ID3D11Device device)
    {
        return new D3D11Nv12TexturePool(device, DefaultCapacity, diagnostics);
    }
}

internal sealed class D3D11Nv12TexturePool : INv12TexturePool
{
    private readonly object sync = new();
    /// <summary>
    /// Generations that have been replaced, or retired by Dispose, and still have frames out; each
    /// is removed once its InFlightCount reaches zero.
    /// </summary>
    private readonly List<Generation> retiredGenerations = [];
    /// <summary>
    /// Builds one texture from width and height; the internal constructor accepts any such
    /// function, the public one derives it from a device.
    /// </summary>
    private readonly Func<int, int, ID3D11Texture2D> createTexture;
    private readonly int capacity;
    /// <summary>
    /// Null before the first acquire, after Dispose, and after a failed rebuild.
    /// </summary>
    private Generation? currentGeneration;
    private bool disposed;

    public D3D11Nv12TexturePool(ID3D11Device device, int capacity, AsyncEncoderDiagnostics diagnostics)
        : this(CreateTextureFactory(device, diagnostics), capacity)
    {
    }

    internal D3D11Nv12TexturePool(Func<int, int, ID3D11Texture2D> createTexture, int capacity)
    {
        ArgumentNullException.ThrowIfNull(createTexture);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        this.createTexture = createTexture;
        this.capacity = capacity;
    }

    public bool TryAcquire(ScreenFrameMetadata metadata, out PooledNv12Frame? frame)
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A size change retires the previous generation even while its frames are out; those
            // textures stay valid until their frames are disposed.
            Generation generation = GetOrCreateGeneration(metadata.Width, metadata.Height);
            // Takes the first free slot in list order: with capacity 3 and slots 0 and 1 lent,
            // slot 2 is returned; with all three lent, acquisition fails.
            var slot = generation.Slots.FirstOrDefault(candidate => !candidate.InFlight);
            if (slot is null)
            {
                frame = null;
                return false;
            }

            slot.InFlight = true;
            generation.InFlightCount++;
            // The frame keeps its generation and slot, so its release reaches the right generation
            // even after that generation is retired.
            frame = new PooledNv12Frame(this, generation, slot, metadata);
            return true;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            // Retiring instead of disposing keeps textures still held by frames alive until those
            // frames are disposed.
            if (currentGeneration is not null) Retire(currentGeneration);
            currentGeneration = null;
            DisposeReleasedRetiredGenerations();
        }
    }

    private Generation GetOrCreateGeneration(int width, int height)
    {
        if (currentGeneration is not null &&
            currentGeneration.Width == width &&
            currentGeneration.Height == height)
        {
            return currentGeneration;
        }

        // The old generation is retired and let go before the new one is built, so even if
        // creation throws, no later frame is served from it and it is not retired twice.
        if (currentGeneration is not null) Retire(currentGeneration);
        currentGeneration = null;

        var slots = new List<Slot>(capacity);
        try
        {
            for (int index = 0; index < capacity; index++)
                slots.Add(new Slot(createTexture(width, height)));
            currentGeneration = new Generation(width, height, slots);
            // Building a new generation also frees any retired generation whose frames have all
            // come back.
            DisposeReleasedRetiredGenerations();
            return currentGeneration;
        }
        catch
        {
            // Textures made before the failure are disposed; currentGeneration stays null, so the
            // next acquire tries to build again.
            foreach (Slot slot in slots) slot.Texture.Dispose();
            throw;
        }
    }

    private void Retire(Generation generation)
    {
        generation.Retired = true;
        retiredGenerations.Add(generation);
    }

    private void Release(Generation generation, Slot slot)
    {
        lock (sync)
        {
            // A slot that is not in flight was already released; this keeps InFlightCount from
            // going below zero.
            if (!slot.InFlight) return;
            slot.InFlight = false;
            generation.InFlightCount--;
            // Only retired generations are freed here; a slot of the current generation simply
            // becomes available again.
            DisposeReleasedRetiredGenerations();
        }
    }

    private void DisposeReleasedRetiredGenerations()
    {
        // Walks backwards so that RemoveAt does not shift entries not yet visited.
        for (int index = retiredGenerations.Count - 1; index >= 0; index--)
        {
            Generation generation = retiredGenerations[index];
            if (generation.InFlightCount == 0)
            {
                foreach (Slot slot in generation.Slots) slot.Texture.Dispose();
                retiredGenerations.RemoveAt(index);
            }
        }
    }

    private static Func<int, int, ID3D11Texture2D> CreateTextureFactory(
        ID3D11Device device,
        AsyncEncoderDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(diagnostics);
        return (width, height) =>
        {
            try
            {
                // Each texture is a single-sample, single-mip NV12 texture bound as a render
                // target, which the converter writes into.
                var description = new Texture2DDescription
                {
                    Width = (uint)width,
                    Height = (uint)height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.NV12,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.RenderTarget
                };
                return device.CreateTexture2D(description);
            }
            catch (Exception exception)
            {
                // A creation failure is recorded as a resource-create failure, then rethrown to
                // the acquiring caller.
                diagnostics.RecordConversionFailure(
                    ConversionStage.NativeConverterResourceCreate,
                    exception);
                throw;
            }
        };
    }

    /// <summary>
    /// InFlightCount counts lent slots; it is changed only under the pool lock.
    /// </summary>
    internal sealed class Generation
    {
        public Generation(int width, int height, List<Slot> slots)
        {
            Width = width;
            Height = height;
            Slots = slots;
        }

        public int Width { get; }

        public int Height { get; }

        public List<Slot> Slots { get; }

        public int InFlightCount { get; set; }

        public bool Retired { get; set; }
    }

    internal sealed class Slot
    {
        public Slot(ID3D11Texture2D texture)
        {
            Texture = texture;
        }

        public ID3D11Texture2D Texture { get; }

        public bool InFlight { get; set; }
    }

    /// <summary>
    /// Disposing the frame returns its slot to the pool; the texture itself stays owned by the
    /// pool.
    /// </summary>
    internal sealed class PooledNv12Frame : ID3D11Nv12TextureFrame
    {
        private D3D11Nv12TexturePool? pool;
        private Generation? generation;
        private Slot? slot;

        internal PooledNv12Frame(
            D3D11Nv12TexturePool pool,
            Generation generation,
            Slot slot,
            ScreenFrameMetadata metadata)
        {
            this.pool = pool;
            this.generation = generation;
            this.slot = slot;
            Metadata = metadata;
        }

        public ScreenFrameMetadata Metadata { get; }

        /// <summary>
        /// Throws once the frame is disposed, because disposal clears the slot reference.
        /// </summary>
        public ID3D11Texture2D NativeTexture =>
            slot?.Texture ?? throw new ObjectDisposedException(nameof(PooledNv12Frame));

        public void Dispose()
        {
            // Each reference is swapped out atomically, so the slot is released at most once
            // however often Dispose is called.
            var currentPool = Interlocked.Exchange(ref pool, null);
            var currentGeneration = Interlocked.Exchange(ref generation, null);
            var currentSlot = Interlocked.Exchange(ref slot, null);
            if (currentPool is not null && currentGeneration is not null && currentSlot is not null)
                currentPool.Release(currentGeneration, currentSlot);
        }
    }
}
