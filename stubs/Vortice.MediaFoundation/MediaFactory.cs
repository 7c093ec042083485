// Stand-in for the Vortice.MediaFoundation binding of Windows Media Foundation, which the package
// feed here does not serve. It holds only the members DorreDor calls. It is not Media Foundation:
// startup and shutdown succeed, the transform enumeration reports no transforms, and whatever would
// need a real transform, sample or buffer throws PlatformNotSupportedException.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static void MFStartup()
    {
    }

    public static void MFShutdown()
    {
    }

    /// <summary>
    /// Reports no transforms: there is no Media Foundation here to register any. The caller frees a
    /// non-zero array with CoTaskMemFree, so none is allocated.
    /// </summary>
    public static void MFTEnumEx(
        Guid category,
        uint flags,
        RegisterTypeInfo? inputType,
        RegisterTypeInfo? outputType,
        out IntPtr activates,
        out uint count)
    {
        activates = IntPtr.Zero;
        count = 0;
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unsupported.Error();

    public static IMFMediaType MFCreateMediaType() => throw Unsupported.Error();

    public static IMFSample MFCreateSample() => throw Unsupported.Error();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unsupported.Error();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear) =>
        throw Unsupported.Error();
}

internal static class Unsupported
{
    public static PlatformNotSupportedException Error() =>
        new("Windows Media Foundation is not available: this is the DorreDor stand-in for its binding.");
}

[StructLayout(LayoutKind.Sequential)]
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
}

public enum TMessageType
{
    CommandFlush = 0,
    SetD3DManager = 2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
    NotifyReleaseResources = 0x10000004
}

[Flags]
public enum ProcessOutputFlags
{
    None = 0
}

[Flags]
public enum ProcessOutputStatus
{
    None = 0,
    NewStreams = 0x100
}

[Flags]
public enum AsyncCallbackFlags
{
    None = 0
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602
}

public enum VideoInterlaceMode
{
    Progressive = 2
}

public static class ResultCode
{
    public static readonly Result Notaccepting = unchecked((int)0xC00D36B5);
    public static readonly Result NoMoreTypes = unchecked((int)0xC00D36B9);
    public static readonly Result NoSampleTimestamp = unchecked((int)0xC00D36E9);
    public static readonly Result TransformStreamChange = unchecked((int)0xC00D6D61);
    public static readonly Result TransformNeedMoreInput = unchecked((int)0xC00D6D72);
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
    public static readonly Guid H264Es = new("3F40F4F0-5622-4FF8-B6D8-A17A584BEE5E");
    public static readonly Guid Argb32 = new("00000015-0000-0010-8000-00AA00389B71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftTransformClsidAttribute = new("6821c42b-65a4-4e82-99bc-9a88205ecd0c");
    public static readonly Guid D3D11Aware = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}
