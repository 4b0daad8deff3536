using System;
using System.Threading;

namespace Utils
{
    /// <summary>
    /// Calls an action once per period on a thread-pool thread, starting one period after creation. The next
    /// call is timed from the end of the previous one, so calls never overlap.
    /// </summary>
    public class UpdateStateHelper : IDisposable
    {
        private readonly Timer timer;
        private readonly TimeSpan period;
        private readonly Action action;
        private bool disposed;
        private int loggedExceptions;

        public UpdateStateHelper(TimeSpan period, Action action)
        {
            this.period = period;
            this.action = action;
            timer = new Timer(Tick, null, period, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// When false, an exception from the action stops the loop.
        /// </summary>
        public bool IgnoreExceptions { get; set; }
        public bool LogExceptions { get; set; } = true;

        /// <summary>
        /// At most this many exceptions are logged; later ones are dropped silently.
        /// </summary>
        public int ExceptionLogCountLimit { get; set; } = int.MaxValue;

        private void Tick(object state)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (LogExceptions && loggedExceptions++ < ExceptionLogCountLimit)
                    exceptionLogger.logException(e);
                if (!IgnoreExceptions)
                    return;
            }
            lock (timer)
            {
                if (!disposed)
                    timer.Change(period, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (timer)
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
