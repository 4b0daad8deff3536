using PostSharp.Aspects;
using Serilog;

namespace Mint
{
    /// <summary>
    /// Logs an exception caught in a method together with the method's name and its arguments;
    /// the caller rethrows it.
    /// </summary>
    public class ExceptionAspect
    {
        public static ExceptionAspect Instance { get; } = new ExceptionAspect();

        public void OnException(MethodExecutionArgs args)
        {
            Log.Error(args.Exception, "Exception in {Type}.{Method}({Arguments})", args.Method?.DeclaringType?.Name, args.Method?.Name, args.Arguments);
        }
    }
}
