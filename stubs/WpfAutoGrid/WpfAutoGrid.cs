// Stand-in for WpfAutoGrid (WPF layout panel, not served): the data log viewer only imports the
// namespace, so it holds no public type.
namespace WpfAutoGrid
{
    internal static class NamespacePlaceholder
    {
    }
}
