using System;
using Serilog;

namespace Utils
{
    /// <summary>
    /// Logs exceptions that the code catches and goes on from.
    /// </summary>
    public static class exceptionLogger
    {
        public static void logException(this Exception e)
        {
            Log.Error(e, "Caught exception");
        }
    }
}
