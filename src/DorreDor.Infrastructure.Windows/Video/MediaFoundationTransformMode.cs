/*
 * Pairs whether a transform runs asynchronously with whether it was unlocked.
 */
namespace DorreDor.Infrastructure.Windows.Video;

internal readonly record struct MediaFoundationTransformMode(bool IsAsynchronous, bool WasUnlocked);
