namespace DorreDor.Infrastructure.Windows.Video;

public interface IMediaFoundationMftDescriptorSource
{
    /// <summary>
    /// Lists the available transforms asynchronously, with cancellation support.
    /// </summary>
    ValueTask<IReadOnlyList<MediaFoundationMftDescriptor>> EnumerateAsync(
        CancellationToken cancellationToken);
}
