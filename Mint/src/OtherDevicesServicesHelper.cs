using Mint.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mint
{
    /// <summary>
    /// Reaches the service T of another device on the network by its serial number. Devices are
    /// found by UDP discovery; a found device's client is kept until a call to it fails.
    /// </summary>
    internal class OtherDevicesServicesHelper<T> where T : class
    {
        private readonly Dictionary<string, T> Services = new Dictionary<string, T>();

        public bool HasServiceForDevice(string serialNumber)
        {
            return GetService(serialNumber) != null;
        }

        /// <summary>
        /// Item1 is false when the device was not found or the action threw. With catchExceptions
        /// false the exception reaches the caller instead.
        /// </summary>
        public Tuple<bool, R> PerformActionForOtherDevice<R>(string serialNumber, bool catchExceptions, Func<T, R> action)
        {
            var service = GetService(serialNumber);
            if (service == null)
            {
                return Tuple.Create(false, default(R));
            }
            try
            {
                return Tuple.Create(true, action(service));
            }
            catch (Exception e)
            {
                lock (Services)
                {
                    Services.Remove(serialNumber);
                }
                if (!catchExceptions)
                    throw;
                Log.Warning(e, "Call to {service} of device {sn} failed.", typeof(T).Name, serialNumber);
                return Tuple.Create(false, default(R));
            }
        }

        private T GetService(string serialNumber)
        {
            lock (Services)
            {
                if (Services.TryGetValue(serialNumber, out var known))
                    return known;
                var device = MintServicesClientHelpers.LocateDevices().FirstOrDefault(d => d.SerialNumber == serialNumber && d.Address != null);
                if (device == null)
                    return null;
                var service = MintServicesClientHelpers.GetServerService<T>(device.Address, device.RestPort, serialNumber, 0);
                Services[serialNumber] = service;
                return service;
            }
        }
    }
}
