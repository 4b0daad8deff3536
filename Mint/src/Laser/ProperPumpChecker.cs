using Mint.Services;
using System;
using System.Linq;
using Utils;

namespace Mint.Laser
{
    /// <summary>
    /// Checks every few seconds that the pump laser runs the preset the active optical
    /// configuration requires (RequiredPumpConfiguration, compared with the active preset's name).
    /// On a mismatch the shutters close until the pump matches again. Nothing is checked while no
    /// configuration is required or the laser is not connected.
    /// </summary>
    internal class ProperPumpChecker : IDisposable
    {
        private const string CloseId = "Pump configuration does not match the required one.";
        private readonly Func<string> GetRequiredPumpConfiguration;
        private readonly ILaserService Laser;
        private readonly ShutterInterlockController Shutter;
        private readonly UpdateStateHelper Looper;

        public ProperPumpChecker(Func<string> getRequiredPumpConfiguration, ILaserService laser, ShutterInterlockController shutter, TimeSpan period)
        {
            GetRequiredPumpConfiguration = getRequiredPumpConfiguration;
            Laser = laser;
            Shutter = shutter;
            Looper = new UpdateStateHelper(period, Check) { IgnoreExceptions = true, ExceptionLogCountLimit = 3 };
        }

        public bool IsPumpMismatch { get; private set; }

        internal void Check()
        {
            var required = GetRequiredPumpConfiguration();
            var mismatch = false;
            if (!string.IsNullOrWhiteSpace(required) && Laser.GetStatus().IsConnected)
            {
                var active = Laser.GetPresets().FirstOrDefault(p => p.IsCurrentlyActive);
                mismatch = active == null || !string.Equals(active.Name?.Trim(), required.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            if (mismatch == IsPumpMismatch)
                return;
            IsPumpMismatch = mismatch;
            if (mismatch)
                Shutter.CloseShutterUntilNotice(CloseId, CloseShutterReason.PumpConfigurationMismatch, -1);
            else
                Shutter.EndCloseShutterUntilNotice(CloseId);
        }

        public void Dispose()
        {
            Looper.Dispose();
            if (IsPumpMismatch)
                Shutter.EndCloseShutterUntilNotice(CloseId);
        }
    }
}
