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
