using System.Runtime.InteropServices;
using Vortice.Direct3D11;

namespace DorreDor.Infrastructure.Windows.Capture;

/// <summary>
/// The combase and d3d11 entry points that join Direct3D 11 to the WinRT capture API.
/// </summary>
internal static class Direct3D11WinRtInterop
{
    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsCreateString(string sourceString, uint length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    internal static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// One video processor blit of the BGRA input view into the NV12 output view; the processor
    /// does the colour conversion.
    /// </summary>
    internal static void ConvertBgraToNv12(
        ID3D11VideoContext videoContext,
        ID3D11VideoProcessor videoProcessor,
        ID3D11VideoProcessorInputView inputView,
        ID3D11VideoProcessorOutputView outputView) =>
        videoContext.VideoProcessorBlt(
            videoProcessor,
            outputView,
            0,
            [new VideoProcessorStream { Enable = true, InputSurface = inputView }]).CheckError();
}
