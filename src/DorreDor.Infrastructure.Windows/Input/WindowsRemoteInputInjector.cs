using System.ComponentModel;
using System.Runtime.InteropServices;
using DorreDor.Application.Input;

namespace DorreDor.Infrastructure.Windows.Input;

/// <summary>
/// Replays remote input on this desktop through SendInput.
/// </summary>
internal sealed class WindowsRemoteInputInjector : IRemoteInputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyUp = 0x0002;

    public void Inject(RemoteInputEvent inputEvent)
    {
        ArgumentNullException.ThrowIfNull(inputEvent);
        if (SendInput(1, [CreateInput(inputEvent)], Marshal.SizeOf<Input>()) != 1)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    internal static Input CreateInput(RemoteInputEvent inputEvent) => inputEvent.Kind switch
    {
        // Absolute coordinates on the virtual desktop run from 0 to 65535 on each axis.
        RemoteInputEventKind.PointerMove => Mouse(MouseMove | MouseAbsolute | MouseVirtualDesk, ToAbsolute(inputEvent.X), ToAbsolute(inputEvent.Y)),
        RemoteInputEventKind.LeftButtonDown => Mouse(MouseLeftDown),
        RemoteInputEventKind.LeftButtonUp => Mouse(MouseLeftUp),
        RemoteInputEventKind.RightButtonDown => Mouse(MouseRightDown),
        RemoteInputEventKind.RightButtonUp => Mouse(MouseRightUp),
        RemoteInputEventKind.MiddleButtonDown => Mouse(MouseMiddleDown),
        RemoteInputEventKind.MiddleButtonUp => Mouse(MouseMiddleUp),
        RemoteInputEventKind.KeyDown => Keyboard(inputEvent.VirtualKey, 0),
        RemoteInputEventKind.KeyUp => Keyboard(inputEvent.VirtualKey, KeyUp),
        _ => throw new ArgumentOutOfRangeException(nameof(inputEvent), "The remote input kind is unknown.")
    };

    private static int ToAbsolute(double normalized) => (int)Math.Round(Math.Clamp(normalized, 0, 1) * 65535);

    private static Input Mouse(uint flags, int x = 0, int y = 0) =>
        new() { Type = InputMouse, Data = new InputData { Mouse = new MouseInput { X = x, Y = y, Flags = flags } } };

    private static Input Keyboard(ushort virtualKey, uint flags) =>
        new() { Type = InputKeyboard, Data = new InputData { Keyboard = new KeyboardInput { VirtualKey = virtualKey, Flags = flags } } };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        public uint Type;
        public InputData Data;
    }

    /// <summary>
    /// The INPUT union; the mouse member is its largest, so it sets the size SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
