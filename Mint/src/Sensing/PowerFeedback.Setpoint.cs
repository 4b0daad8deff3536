using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Mint.Sensing
{
    public partial class PowerFeedback
    {
        /// <summary>
        /// How long a new setpoint waits for a valid reading of the power meter.
        /// </summary>
        private static readonly TimeSpan SetpointReadingTimeout = TimeSpan.FromSeconds(5);

        public bool HasValidSetpoint => Setpoint > 0;

        /// <summary>
        /// Sets the setpoint to the next valid, unlatched reading (currentPower) or to explicitTarget.
        /// The reading it refers to is kept as the snapshot the output is later compared with; the
        /// setpoint is also stored normalized to the full output power. Without a reading in time
        /// the setpoint stays as it was.
        /// </summary>
        private async Task _SetNewSetpoint(bool currentPower, double explicitTarget)
        {
            var reading = LastMeasured;
            if (currentPower)
            {
                SetpointAveragerCompletion = new TaskCompletionSource<bool>();
                using (PowerMeter.Where(x => x.Index == Configuration.PowerMeterIndex).Subscribe(GetCurrentPowerForNewSetpoint))
                {
                    var done = await Task.WhenAny(SetpointAveragerCompletion.Task, Task.Delay(SetpointReadingTimeout));
                    if (done != SetpointAveragerCompletion.Task)
                    {
                        return;
                    }
                }
                reading = LastMeasuredForSetpoint;
                explicitTarget = reading.LastMeasured.Value;
            }

            LastSetpointSnapshot = reading;
            SetpointNormalizedToFullOutputPower = explicitTarget / Injected.MeasuredPowerOutOfBandMultiplier;
            _Setpoint = explicitTarget;
            PID.ResetIntegral();
        }
    }
}
