// Stands in for the PostSharp.Patterns namespaces (not served here) that the product's files import;
// the weaver already expanded their aspects into the code, so nothing here does work.
namespace PostSharp.Patterns.Model
{
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.Threading
{
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    internal static class NamespaceMarker
    {
    }
}
