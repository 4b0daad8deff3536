/*
 * Passes shutter actions of this device to one OtherDeviceShutterControl per linked serial number.
 * The constructor builds those controls. Only for an Eth shutter service with at least one link
 * does it subscribe ShuttersStateChanged to the shutter stream. That handler forwards changes of
 * the main shutter (index 0) to every control, while the close-until-notice calls pass their id
 * straight through. Dispose ends the subscription.
 */
using Mint.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mint
{
    /// <summary>
    /// Twin shutter systems: the linked devices (Shutter.json LinkedDevices, by serial number) get
    /// the close-until-notice holds of this device, and, with an Eth shutter service, follow its
    /// main shutter. Without linked devices it does nothing.
    /// </summary>
    internal class TwinsShuttersHack : IDisposable
    {
        private readonly List<OtherDeviceShutterControl> Linked;
        private readonly IDisposable Subscription;
        /// <summary>
        /// Null until the first main-shutter report, so that report is always forwarded.
        /// </summary>
        private bool? LastMainShutterState;

        private TwinsShuttersHack(string serialNumber, List<string> linkedDevices, IObservable<List<IndexedShutterState>> shuttersStateChanged, bool isEthShutterService)
        {
            // With serial S and links A, blank, S and A, one control is built, for A.
            Linked = linkedDevices.Where(d => !string.IsNullOrWhiteSpace(d) && d != serialNumber).Distinct()
                .Select(d => new OtherDeviceShutterControl(d, true)).ToList();
            if (isEthShutterService && Linked.Any())
                Subscription = shuttersStateChanged.Subscribe(ShuttersStateChanged);
        }

        /// <summary>
        /// Never returns null.
        /// </summary>
        public static TwinsShuttersHack CreateIfRequired(string serialNumber, List<string> linkedDevices, IObservable<List<IndexedShutterState>> shuttersStateChanged, bool isEthShutterService)
        {
            // A null list counts as empty, giving an object whose calls do nothing.
            return new TwinsShuttersHack(serialNumber, linkedDevices ?? new List<string>(), shuttersStateChanged, isEthShutterService);
        }

        private void ShuttersStateChanged(List<IndexedShutterState> shutters)
        {
            var main = shutters.FirstOrDefault(d => d.Index == 0);
            // Reports without an index-0 shutter, and repeats of the last forwarded state, are
            // ignored.
            if (main == null || main.IsShutterOpen == LastMainShutterState)
                return;
            LastMainShutterState = main.IsShutterOpen;
            Linked.ForEach(d => d.OpenCloseShutter(main.IsShutterOpen));
        }

        public void StartCloseShutterUntilNotice(string id)
        {
            Linked.ForEach(d => d.StartCloseShutterUntilNotice(id, false));
        }

        public void EndCloseShutterUntilNotice(string id)
        {
            Linked.ForEach(d => d.EndCloseShutterUntilNotice(id));
        }

        public void Dispose()
        {
            Subscription?.Dispose();
        }
    }
}
