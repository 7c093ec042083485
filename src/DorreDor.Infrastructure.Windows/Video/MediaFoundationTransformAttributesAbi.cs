using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

internal interface IMediaFoundationTransformAttributesProvider
{
    /// <summary>
    /// Gives typed access to a transform's attribute store. The caller disposes the result.
    /// </summary>
    IMediaFoundationTransformAttributes GetAttributes(IMFTransform transform);
}

internal interface IMediaFoundationTransformAttributes : IDisposable
{
    uint GetUInt32(Guid key);
    void SetUInt32(Guid key, uint value);
}

/// <summary>
/// Reads and writes the attribute store that the transform itself exposes.
/// </summary>
internal sealed class MediaFoundationTransformAttributesAbi : IMediaFoundationTransformAttributesProvider
{
    public IMediaFoundationTransformAttributes GetAttributes(IMFTransform transform)
    {
        ArgumentNullException.ThrowIfNull(transform);
        return new TransformAttributes(transform.Attributes);
    }

    private sealed class TransformAttributes(IMFAttributes attributes) : IMediaFoundationTransformAttributes
    {
        public uint GetUInt32(Guid key) => attributes.GetUInt32(key);

        public void SetUInt32(Guid key, uint value) => attributes.Set(key, value);

        public void Dispose() => attributes.Dispose();
    }
}
