using System.Runtime.InteropServices;
using DorreDor.Application.Capture;
using Vortice.Direct3D11;
using Direct3D11CaptureFrame = global::Windows.Graphics.Capture.Direct3D11CaptureFrame;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// Gives the Direct3D 11 texture behind a WinRT surface.
/// </summary>
[ComImport]
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDirect3DDxgiInterfaceAccess
{
    [PreserveSig]
    int GetInterface(ref Guid iid, out nint result);
}

/// <summary>
/// A Windows Graphics Capture frame. The pool reuses its surface once the frame is released, so
/// AcquireTexture hands out a copy that the caller owns.
/// </summary>
internal sealed class WindowsCapturedFrame : ID3D11TextureFrame
{
    private Direct3D11CaptureFrame? frame;

    public WindowsCapturedFrame(Direct3D11CaptureFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        this.frame = frame;
        Metadata = new ScreenFrameMetadata(frame.ContentSize.Width, frame.ContentSize.Height, frame.SystemRelativeTime.Ticks);
    }

    public ScreenFrameMetadata Metadata { get; }

    public ID3D11Texture2D AcquireTexture()
    {
        var current = frame ?? throw new ObjectDisposedException(nameof(WindowsCapturedFrame));
        var surface = WinRT.MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromManaged(current.Surface);
        try
        {
            var access = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(surface);
            var textureGuid = typeof(ID3D11Texture2D).GUID;
            Marshal.ThrowExceptionForHR(access.GetInterface(ref textureGuid, out var texturePointer));
            using var source = new ID3D11Texture2D(texturePointer);
            return DxgiDesktopDuplicationCaptureSource.CopyTexture(source);
        }
        finally
        {
            Marshal.Release(surface);
        }
    }

    /// <summary>
    /// Returns the surface to the pool, once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref frame, null)?.Dispose();
}
