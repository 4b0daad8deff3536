// Stands in for the PostSharp.Patterns.Threading namespace (not served here) that the product's files
// import; the weaver already expanded its aspects into the code, so nothing here does work.
namespace PostSharp.Patterns.Threading
{
    internal static class NamespaceMarker
    {
    }
}
