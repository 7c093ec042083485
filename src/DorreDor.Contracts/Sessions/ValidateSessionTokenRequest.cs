/*
 * Immutable record pairing a token string with a request id; records compare by value.
 */
namespace DorreDor.Contracts.Sessions;

public sealed record ValidateSessionTokenRequest(
    string Token,
    Guid RequestId);
