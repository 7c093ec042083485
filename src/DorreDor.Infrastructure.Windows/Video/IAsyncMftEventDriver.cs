namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Event kinds an asynchronous transform driver reacts to.
/// </summary>
public enum AsyncMftEventKind
{
    NeedInput = 0,
    HaveOutput = 1,
    Error = 2,
    Terminal = 3
}

public interface IMediaFoundationAsyncEventSource
{
    void BeginGetEvent(Action<AsyncMftEvent> callback);
}

public interface IAsyncMftEventDriver : IDisposable
{
    /// <summary>
    /// Holds the input lease until the transform asks for input.
    /// </summary>
    void SetPendingInput(IDisposable sampleLease);
    void StopProcessing();
}
