namespace DorreDor.Domain;

/// <summary>
/// Marks the assembly that holds DorreDor's domain types: device ids and session requests.
/// </summary>
public sealed class DomainAssemblyMarker;
