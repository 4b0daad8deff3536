/*
 * Exposes one ShutterOpenHoursCounter as a single-instance WCF service. Reads return the counter's
 * live ShutterOpenHours object, and a reset zeroes the hours in memory.
 */
using Mint.Abstractions.Services.DataClasses;
using System.ServiceModel;

namespace Mint.Services
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class ShutterOpenHoursService : IShutterOpenHoursService
    {
        private ShutterOpenHoursCounter ShutterOpenHoursCounter { get; }

        internal ShutterOpenHoursService(ShutterOpenHoursCounter counter)
        {
            ShutterOpenHoursCounter = counter;
        }

        public ShutterOpenHours GetShutterOpenHours()
        {
            return ShutterOpenHoursCounter.GetShutterOpenHours();
        }

        public void ResetShutterOpenHours()
        {
            ShutterOpenHoursCounter.ResetHours();
        }
    }
}
