using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace DorreDor.Infrastructure.Windows.Video;

/// <summary>
/// Finds whether a transform runs asynchronously and, if it does, unlocks it: an asynchronous
/// transform refuses every call until MF_TRANSFORM_ASYNC_UNLOCK is set.
/// </summary>
internal sealed class MediaFoundationTransformModeConfigurator(IMediaFoundationTransformAttributesProvider attributesProvider)
{
    private static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    private static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    private const int AttributeNotFound = unchecked((int)0xC00D36E6);

    public MediaFoundationTransformMode Configure(IMFTransform transform)
    {
        ArgumentNullException.ThrowIfNull(transform);
        using var attributes = attributesProvider.GetAttributes(transform);
        try
        {
            if (attributes.GetUInt32(TransformAsync) == 0) return new MediaFoundationTransformMode(false, false);
        }
        catch (SharpGenException exception) when (exception.HResult == AttributeNotFound)
        {
            // A synchronous transform need not carry the attribute at all.
            return new MediaFoundationTransformMode(false, false);
        }

        attributes.SetUInt32(TransformAsyncUnlock, 1);
        return new MediaFoundationTransformMode(true, true);
    }
}
