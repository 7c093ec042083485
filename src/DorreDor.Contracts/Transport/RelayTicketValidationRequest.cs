/*
 * Wraps a single relay ticket string for validation.
 */
namespace DorreDor.Contracts.Transport;

public sealed record RelayTicketValidationRequest(string Ticket);
