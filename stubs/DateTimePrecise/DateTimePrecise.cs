// Stands in for DateTimePrecise (a small outside class, not served by NuGet): the time of day with Stopwatch
// resolution, taken as the system clock at the last synchronisation plus the Stopwatch time elapsed since;
// it synchronises again with the system clock after the given number of seconds.
using System;
using System.Diagnostics;

public class DateTimePrecise
{
    private readonly long synchronizePeriodTicks;
    private readonly object sync = new object();
    private readonly Stopwatch stopwatch = new Stopwatch();
    private DateTime baseUtc;

    public DateTimePrecise(long synchronizePeriodSeconds)
    {
        synchronizePeriodTicks = TimeSpan.FromSeconds(synchronizePeriodSeconds).Ticks;
        baseUtc = DateTime.UtcNow;
        stopwatch.Start();
    }

    public DateTime UtcNow
    {
        get
        {
            lock (sync)
            {
                if (stopwatch.Elapsed.Ticks > synchronizePeriodTicks)
                {
                    baseUtc = DateTime.UtcNow;
                    stopwatch.Restart();
                }
                return baseUtc + stopwatch.Elapsed;
            }
        }
    }

    public DateTime Now => UtcNow.ToLocalTime();
}
