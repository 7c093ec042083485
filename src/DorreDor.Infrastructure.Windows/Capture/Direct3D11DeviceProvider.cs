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

/// <summary>
/// Shares one device among all leases: capture, conversion and encoding must use the same device,
/// since a texture cannot cross devices. The device is created on the first Acquire and released
/// with the last lease.
/// </summary>
internal sealed class Direct3D11DeviceProvider(IDirect3D11DeviceLeaseFactory factory) : IDirect3D11DeviceProvider
{
    private readonly object sync = new();
    private IDirect3D11DeviceLease? shared;
    private int leaseCount;

    public IDirect3D11DeviceLease Acquire()
    {
        lock (sync)
        {
            shared ??= factory.Create();
            leaseCount++;
            return new SharedLease(this, shared);
        }
    }

    private void Release()
    {
        lock (sync)
        {
            if (--leaseCount > 0) return;
            shared?.Dispose();
            shared = null;
        }
    }

    /// <summary>
    /// Releases its share once, however often it is disposed.
    /// </summary>
    private sealed class SharedLease(Direct3D11DeviceProvider owner, IDirect3D11DeviceLease device) : IDirect3D11DeviceLease
    {
        private int disposed;

        public ID3D11Device NativeDevice => device.NativeDevice;

        public global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice Direct3DDevice => device.Direct3DDevice;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) owner.Release();
        }
    }
}

/// <summary>
/// Creates a hardware device that capture surfaces (BGRA) and the video processor can both use,
/// with the WinRT view of it that the capture frame pool takes.
/// </summary>
internal sealed class Direct3D11WinRtDeviceFactory : IDirect3D11DeviceLeaseFactory
{
    private static readonly FeatureLevel[] FeatureLevels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];

    public IDirect3D11DeviceLease Create()
    {
        var device = D3D11.D3D11CreateDevice(
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            FeatureLevels);
        try
        {
            using var dxgiDevice = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
            Marshal.ThrowExceptionForHR(
                Direct3D11WinRtInterop.CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var inspectable));
            try
            {
                // The projected object takes its own reference; the one returned here is released.
                return new Lease(device, WinRT.MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(inspectable));
            }
            finally
            {
                Marshal.Release(inspectable);
            }
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    private sealed class Lease(ID3D11Device device, global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice direct3DDevice) : IDirect3D11DeviceLease
    {
        private int disposed;

        public ID3D11Device NativeDevice => device;

        public global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice Direct3DDevice => direct3DDevice;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            direct3DDevice.Dispose();
            device.Dispose();
        }
    }
}
