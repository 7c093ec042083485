/*
 * Declares an empty public class with no members in the Windows infrastructure namespace.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace DorreDor.Infrastructure.Windows
{
    public class Class1
    {
    }
}
