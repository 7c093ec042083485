using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// Hands out leases on a Direct3D 11 device. The lease owner disposes it when capture ends.
/// </summary>
public interface IDirect3D11DeviceProvider
{
    IDirect3D11DeviceLease Acquire();
}

public interface IDirect3D11DeviceLease : IDisposable
{
    ID3D11Device NativeDevice { get; }
    /// <summary>
    /// WinRT view of the same device, as needed by the capture frame pool.
    /// </summary>
    global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice Direct3DDevice { get; }
}

public interface IDirect3D11DeviceLeaseFactory
{
    IDirect3D11DeviceLease Create();
}

/// <summary>
/// COM interop factory for capture items. The method order must match the native vtable, so
/// CreateForWindow stays even though it is not called here.
/// </summary>
[ComImport]
[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphicsCaptureItemInterop
{
    [PreserveSig]
    int CreateForWindow(nint window, ref Guid iid, out nint result);

    [PreserveSig]
    int CreateForMonitor(nint monitor, ref Guid iid, out nint result);
}
