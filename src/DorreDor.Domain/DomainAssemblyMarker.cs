namespace DorreDor.Domain;

/// <summary>
/// Marks the assembly that contains DorreDor's shared contracts.
/// </summary>
public sealed class DomainAssemblyMarker;
