/*
 * Holds a major/minor version; compatible when majors match and this minor is at least the
 * other's.
 */
namespace DorreDor.Contracts;

public readonly record struct ProtocolVersion(ushort Major, ushort Minor)
{
    public bool IsCompatibleWith(ProtocolVersion other) =>
        Major == other.Major && Minor >= other.Minor;
}
