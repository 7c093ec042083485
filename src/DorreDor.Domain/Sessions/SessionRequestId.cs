namespace DorreDor.Domain.Sessions;

/// <summary>
/// Identifies a session negotiation attempt.
/// </summary>
public readonly record struct SessionRequestId(Guid Value)
{
    /// <summary>
    /// Creates a new session request identifier.
    /// </summary>
    public static SessionRequestId New() => new(Guid.NewGuid());
}
