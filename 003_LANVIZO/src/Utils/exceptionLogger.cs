using System;
using System.Diagnostics;

namespace LANVIZO.Utils
{
    /// <summary>
    /// Writes exceptions that the code catches and goes on from to the trace output.
    /// </summary>
    public static class exceptionLogger
    {
        public static void logException(Exception e)
        {
            Trace.WriteLine(e);
        }
    }
}
