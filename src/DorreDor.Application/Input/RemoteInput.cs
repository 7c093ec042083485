namespace DorreDor.Application.Input;

public enum RemoteInputEventKind
{
    PointerMove,
    LeftButtonDown,
    LeftButtonUp,
    RightButtonDown,
    RightButtonUp,
    MiddleButtonDown,
    MiddleButtonUp,
    KeyDown,
    KeyUp
}

/// <summary>
/// One input from the remote side. X and Y (pointer moves) run from 0 to 1 across the whole
/// virtual desktop; VirtualKey (key events) is a Windows virtual-key code.
/// </summary>
public sealed record RemoteInputEvent(RemoteInputEventKind Kind, double X = 0, double Y = 0, ushort VirtualKey = 0);

public interface IRemoteInputInjector
{
    void Inject(RemoteInputEvent inputEvent);
}
