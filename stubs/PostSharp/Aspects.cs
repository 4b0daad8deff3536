// Stands in for PostSharp's aspect runtime types (PostSharp.Aspects, not served here). The product's
// code was already expanded by the aspect weaver: it builds MethodExecutionArgs with the call's
// arguments and hands them to its exception aspect, so these only carry the data.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Aspects
{
    public class MethodExecutionArgs
    {
        public MethodExecutionArgs(object instance, Arguments arguments)
        {
            Arguments = arguments;
        }

        public Arguments Arguments { get; }

        public MethodBase Method { get; set; }

        public Exception Exception { get; set; }
    }

    /// <summary>
    /// The argument values of an intercepted call.
    /// </summary>
    public class Arguments
    {
        public static readonly Arguments Empty = new Arguments();

        protected Arguments(params object[] values)
        {
            Values = values;
        }

        public IReadOnlyList<object> Values { get; }

        public override string ToString()
        {
            return string.Join(", ", Values);
        }
    }
}

namespace PostSharp.Aspects.Internals
{
    using PostSharp.Aspects;

    public class Arguments<T0> : Arguments
    {
        public Arguments(T0 arg0) : base(arg0) { }
    }

    public class Arguments<T0, T1> : Arguments
    {
        public Arguments(T0 arg0, T1 arg1) : base(arg0, arg1) { }
    }

    public class Arguments<T0, T1, T2> : Arguments
    {
        public Arguments(T0 arg0, T1 arg1, T2 arg2) : base(arg0, arg1, arg2) { }
    }

    public class Arguments<T0, T1, T2, T3, T4> : Arguments
    {
        public Arguments(T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4) : base(arg0, arg1, arg2, arg3, arg4) { }
    }
}
