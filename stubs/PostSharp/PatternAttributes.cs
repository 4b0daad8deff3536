// Stands in for more PostSharp types (not served here) that the server's files use. The weaver
// already expanded the aspects into the code, so the attributes only mark; ConstructorDepth
// carries the depth of a constructor chain (default: zero, the outermost constructor).
using System;

namespace PostSharp.Aspects
{
    public struct ConstructorDepth
    {
        private readonly int Depth;

        public bool IsZero => Depth == 0;
    }
}

namespace PostSharp.Patterns.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public class NotifyPropertyChangedAttribute : Attribute
    {
    }
}

namespace PostSharp.Patterns.Xaml
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class DependencyPropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PostSharpCommandAttribute : Attribute
    {
    }
}

namespace PostSharp.Patterns.Diagnostics
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class LogAttribute : Attribute
    {
        public bool AttributeExclude { get; set; }
    }
}

namespace PostSharp.Extensibility
{
    // The product imports these namespaces; nothing in them is used.
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.Collections
{
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.FaultHandling
{
    internal static class NamespaceMarker
    {
    }
}

namespace PostSharp.Patterns.Diagnostics.Backends.ApplicationInsights
{
    internal static class NamespaceMarker
    {
    }
}
