namespace DorreDor.Application.Transport;

public enum SessionTransportState
{
    Disconnected,
    Connecting,
    Authenticated,
    Establishing,
    Encrypted,
    Degraded,
    Reconnecting,
    Faulted,
    Closing,
    Closed,
    Terminated
}

/// <summary>
/// Holds what a connection leaves behind, so the lifecycle can drop it once the transport is closed
/// or disposed.
/// </summary>
public interface ITransportEphemeralState
{
    void Clear();
}

/// <summary>
/// The transport's state machine. Each move is allowed from the states named beside it; any other
/// move throws InvalidOperationException and leaves the state as it was.
/// </summary>
public sealed class SessionTransportLifecycle : IDisposable
{
    private readonly object sync = new();
    private readonly ITransportEphemeralState ephemeralState;
    private SessionTransportState state;
    private bool wasEncrypted;

    public SessionTransportLifecycle(ITransportEphemeralState ephemeralState)
    {
        ArgumentNullException.ThrowIfNull(ephemeralState);
        this.ephemeralState = ephemeralState;
    }

    public SessionTransportState State
    {
        get { lock (sync) return state; }
    }

    public void BeginConnect() => Move(SessionTransportState.Connecting,
        SessionTransportState.Disconnected, SessionTransportState.Faulted, SessionTransportState.Reconnecting);

    public void MarkAuthenticated() => Move(SessionTransportState.Authenticated, SessionTransportState.Connecting);

    public void BeginEstablishment() => Move(SessionTransportState.Establishing, SessionTransportState.Authenticated);

    public void MarkConnected()
    {
        lock (sync)
        {
            Move(SessionTransportState.Encrypted, SessionTransportState.Establishing);
            wasEncrypted = true;
        }
    }

    /// <summary>
    /// A session that has carried encrypted traffic degrades and may reconnect; one that never got
    /// there is faulted. A fault while closing or after it changes nothing.
    /// </summary>
    public void Fault()
    {
        lock (sync)
        {
            if (IsClosingOrEnded) return;
            state = wasEncrypted ? SessionTransportState.Degraded : SessionTransportState.Faulted;
        }
    }

    public void BeginReconnect() => Move(SessionTransportState.Reconnecting, SessionTransportState.Degraded);

    public void BeginClose()
    {
        lock (sync)
        {
            if (IsClosingOrEnded)
                throw InvalidMove(SessionTransportState.Closing);
            state = SessionTransportState.Closing;
        }
    }

    /// <summary>
    /// The transport has released its stream and connection by now; Clear drops what is left.
    /// </summary>
    public void CompleteClose(SessionTransportTerminalReason reason)
    {
        if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        Move(SessionTransportState.Closed, SessionTransportState.Closing);
        ephemeralState.Clear();
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (state == SessionTransportState.Terminated) return;
            state = SessionTransportState.Terminated;
        }

        ephemeralState.Clear();
    }

    private bool IsClosingOrEnded =>
        state is SessionTransportState.Closing or SessionTransportState.Closed or SessionTransportState.Terminated;

    private void Move(SessionTransportState target, params SessionTransportState[] allowedFrom)
    {
        lock (sync)
        {
            if (Array.IndexOf(allowedFrom, state) < 0) throw InvalidMove(target);
            state = target;
        }
    }

    private InvalidOperationException InvalidMove(SessionTransportState target) =>
        new($"The session transport cannot move from {state} to {target}.");
}
