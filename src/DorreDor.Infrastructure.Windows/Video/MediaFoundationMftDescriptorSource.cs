/*
 * Lists the H.264 video encoder transforms that Media Foundation reports, without activating any
 * of them. Two enumerations run in order: a hardware-only pass collects class IDs, then a wider
 * pass builds one descriptor per transform. Each descriptor is marked hardware when its class ID
 * was in the first set and records whether the transform reports D3D11 awareness. Attribute reads
 * that fail fall back to null or false rather than stopping enumeration.
 */
using System.Runtime.InteropServices;
using DorreDor.Application.Video;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

internal static class MediaFoundationMftAttributeReader
{
    /// <summary>
    /// Returns null both when the read throws and when it yields an empty GUID, so callers treat a
    /// failing read and an unset class ID alike.
    /// </summary>
    internal static Guid? ReadOptionalTransformClsid(Func<Guid> readClsid)
    {
        ArgumentNullException.ThrowIfNull(readClsid);
        try
        {
            var clsid = readClsid();
            return clsid == Guid.Empty ? null : clsid;
        }
        catch
        {
            return null;
        }
    }
}

public sealed class MediaFoundationMftDescriptorSource(MediaFoundationLifetime lifetime) : IMediaFoundationMftDescriptorSource
{
    private const uint HardwareEnumerationFlags = 0x4;
    private const uint DefaultEnumerationFlags = 0x3F;

    /// <summary>
    /// Runs synchronously and completes at once; the token is checked only before the work starts.
    /// </summary>
    public ValueTask<IReadOnlyList<MediaFoundationMftDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var descriptors = EnumerateAll(EnumerateHardwareClsids());
        // Keeps the lifetime object referenced until both enumerations have finished.
        GC.KeepAlive(lifetime);
        return ValueTask.FromResult<IReadOnlyList<MediaFoundationMftDescriptor>>(descriptors);
    }

    /// <summary>
    /// Collects the class IDs of the hardware H.264 encoder MFTs. An MFT from the full enumeration is treated as
    /// hardware-backed only when its class ID appears here; only attributes are read, no encoder is activated.
    /// </summary>
    private static HashSet<Guid> EnumerateHardwareClsids()
    {
        var activates = IntPtr.Zero;
        try
        {
            var mediaType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
            // A null input type with H.264 as the output type selects encoders that produce H.264.
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, HardwareEnumerationFlags, null, mediaType, out activates, out var count);
            var result = new HashSet<Guid>();
            for (var index = 0; index < count; index++)
            {
                // Each entry is a pointer-sized slot in the CoTaskMem array; the checked cast
                // makes an oversized offset throw rather than wrap.
                var raw = Marshal.ReadIntPtr(activates, checked((int)(index * (uint)IntPtr.Size)));
                // Wrapping and disposing each entry releases every activation in the array, while
                // the array itself is freed in the finally block.
                using var activation = new IMFActivate(raw);
                var clsid = MediaFoundationMftAttributeReader.ReadOptionalTransformClsid(() => activation.GetGUID(TransformAttributeKeys.MftTransformClsidAttribute));
                if (clsid is { } available) result.Add(available);
            }
            return result;
        }
        finally
        {
            if (activates != IntPtr.Zero) Marshal.FreeCoTaskMem(activates);
        }
    }

    private static List<MediaFoundationMftDescriptor> EnumerateAll(HashSet<Guid> hardwareClsids)
    {
        var activates = IntPtr.Zero;
        try
        {
            var mediaType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
            MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder, DefaultEnumerationFlags, null, mediaType, out activates, out var count);
            var result = new List<MediaFoundationMftDescriptor>((int)count);
            for (var index = 0; index < count; index++)
            {
                var raw = Marshal.ReadIntPtr(activates, checked((int)(index * (uint)IntPtr.Size)));
                using var activation = new IMFActivate(raw);
                var d3dAware = false;
                // A transform without the D3D11-aware attribute is reported as not aware.
                try { d3dAware = activation.GetUInt32(TransformAttributeKeys.D3D11Aware) != 0; }
                catch { }
                var clsid = MediaFoundationMftAttributeReader.ReadOptionalTransformClsid(() => activation.GetGUID(TransformAttributeKeys.MftTransformClsidAttribute));
                // Entries without a readable class ID are still listed, but never as hardware.
                result.Add(new MediaFoundationMftDescriptor(
                    VideoCodec.H264,
                    clsid is { } value && hardwareClsids.Contains(value),
                    d3dAware,
                    0,
                    0,
                    clsid));
            }
            return result;
        }
        finally
        {
            if (activates != IntPtr.Zero) Marshal.FreeCoTaskMem(activates);
        }
    }

}
