/*
 * Reference-counts Media Foundation startup across all instances: the first constructed instance
 * calls MFStartup and the last disposed one calls MFShutdown, all under one static lock. Each
 * instance decrements the count at most once.
 */
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

public sealed class MediaFoundationLifetime : IDisposable
{
    private static readonly object Sync = new();
    private static int referenceCount;
    private bool disposed;

    public MediaFoundationLifetime()
    {
        lock (Sync)
        {
            if (referenceCount == 0) MediaFactory.MFStartup();
            referenceCount++;
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            if (disposed) return;
            disposed = true;
            referenceCount--;
            if (referenceCount == 0) MediaFactory.MFShutdown();
        }
    }
}
