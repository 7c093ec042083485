/*
 * Declares an empty public class in the networking namespace.
 */
namespace DorreDor.Infrastructure.Networking;

public class Class1;
