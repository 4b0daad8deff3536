using Mint.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mint
{
    /// <summary>
    /// The shutter of another device, reached over its REST service. Keeps the close-until-notice
    /// ids it started there, so each is started and ended once; Dispose ends those still open.
    /// </summary>
    internal class OtherDeviceShutterControl : IDisposable
    {
        private readonly OtherDevicesServicesHelper<IShutterInterlockService> Helper = new OtherDevicesServicesHelper<IShutterInterlockService>();
        private readonly HashSet<string> StartedIds = new HashSet<string>();

        public string SerialNumber { get; }
        private bool CatchExceptions { get; }

        public OtherDeviceShutterControl(string serialNumber, bool catchExceptions)
        {
            SerialNumber = serialNumber;
            CatchExceptions = catchExceptions;
        }

        public bool OpenCloseShutter(bool open)
        {
            return Helper.PerformActionForOtherDevice(SerialNumber, CatchExceptions, s => { s.SetOpenCloseShutter(open); return true; }).Item1;
        }

        /// <summary>
        /// An id already started is sent again only when force is set.
        /// </summary>
        public bool StartCloseShutterUntilNotice(string id, bool force)
        {
            if (!force && StartedIds.Contains(id))
                return true;
            var ok = Helper.PerformActionForOtherDevice(SerialNumber, CatchExceptions, s => { s.StartCloseShutterUntilNotice(id); return true; }).Item1;
            if (ok)
                StartedIds.Add(id);
            return ok;
        }

        public bool EndCloseShutterUntilNotice(string id)
        {
            if (!StartedIds.Remove(id))
                return true;
            return Helper.PerformActionForOtherDevice(SerialNumber, CatchExceptions, s => { s.EndCloseShutterUntilNotice(id); return true; }).Item1;
        }

        public void Dispose()
        {
            StartedIds.ToList().ForEach(id => EndCloseShutterUntilNotice(id));
        }
    }
}
