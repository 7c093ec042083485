namespace DorreDor.Domain.Sessions;

/// <summary>
/// Describes the lifecycle state of a session negotiation.
/// </summary>
public enum SessionNegotiationState
{
    /// <summary>
    /// The session request has been created.
    /// </summary>
    Requested,

    /// <summary>
    /// The target device accepted the request.
    /// </summary>
    Accepted,

    /// <summary>
    /// The target device rejected the request.
    /// </summary>
    Rejected,

    /// <summary>
    /// The request expired before it was completed.
    /// </summary>
    Expired
}
