/*
 * Simulates the laser REST service in process by implementing the basic, advanced and raw
 * contracts over two in-memory data objects. Setters mutate State, and reads return the result of
 * DeepCloneUsingJsonSerialization on it. Timed background tasks move ActualStateName through
 * transitions, e.g. to Operational three seconds after construction or after a preset is applied.
 * Values are fixed sample numbers plus random noise on power and on one register byte.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Utils;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class CarbideDemoV3_6 : IBasicInterfaceV3_6, IAdvandcedInterfaceV3_6, IRawInterfaceV3_6
    {
        /// <summary>
        /// The live state that every call reads and writes; GoToStandby replaces the whole object,
        /// and delayed tasks write to whichever object is current when they fire.
        /// </summary>
        BasicData State { get; set; } = new BasicData();
        AdvancedData AdvState { get; set; } = new AdvancedData();

        public CarbideDemoV3_6()
        {
            SetSomeRandomValues();
        }

        /// <summary>
        /// Refills fixed sample values. Each call appends one more error and one more warning to
        /// the lists. It also schedules a task that sets Operational after 3 seconds, whatever
        /// other calls change in the meantime.
        /// </summary>
        private void SetSomeRandomValues()
        {
            State.TargetPpDivider = 1;
            State.ActualPpDivider = 1;
            State.IsOutputEnabled = false;
            State.ActualOutputPower = 39.56;
            State.ActualOutputFrequency = 200;
            State.ActualStateName = "Housekeeping";
            State.GeneralStatus = "Waiting for a miracle";
            State.Errors.Add(new WarningOrError()
            {
                Code = "E123",
                Description = "RA current too high"
            });

            State.Warnings.Add(new WarningOrError()
            {
                Code = "W223",
                Description = "RA power lock failed"
            });
            AdvState.ActualRaFrequency = 200;
            AdvState.TargetRaFrequency = 200;

            //Set initial state after 3 seconds
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(3000);
                State.ActualStateName = "Operational";
            });
        }

        /// <summary>
        /// Reapplies the sample values, then records the selected index as the last executed one,
        /// which the adapter reads to flag the active preset.
        /// </summary>
        public void ApplySelectedPreset()
        {
            var LastIndex = State.SelectedPresetIndex;
            SetSomeRandomValues();
            State.SelectedPresetIndex = LastIndex;
            State.LastExecutedPresetIndex = LastIndex;
        }

        public void DisableOutput()
        {
            State.IsOutputEnabled = false;
        }

        public void EnableOutput()
        {
            State.IsOutputEnabled = true;
        }

        public BasicData GetBasicData()
        {
            // The factor lies in (0.995, 1.005]: NextDouble in [0, 1) minus 0.5, divided by 100,
            // gives a deviation of up to ±0.005. The result is written back to State, so the noise
            // accumulates across calls.
            State.ActualOutputPower *= (1 - ((new Random().NextDouble() - 0.5)/100)); //adding a little bit of noise
            return State.DeepCloneUsingJsonSerialization();
        }

        public List<PresetData> GetPresets()
        {
            return new List<PresetData>()
            {
                new PresetData()
                {
                    Name = "Orpheus-F pump",
                    TargetPower = 20000,
                    RaFrequency = 1000,
                },
                new PresetData()
                {
                    Name = "200 kHz",
                    TargetPower = 40000,
                    RaFrequency = 200
                }
            };
        }

        public void GoToStandby()
        {
            // A fresh BasicData clears every field, including the preset indexes and the message
            // lists; the state reads Standing by 5 seconds later.
            State = new BasicData();
            State.ActualStateName = "GoingToStandby";
            //Set standby state after 5 seconds
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(5000);
                State.ActualStateName = "StandingBy";
            });
        }

        public void SetSelectedPresetIndex(int index)
        {
            State.SelectedPresetIndex = index;
        }

        /// <summary>
        /// Scales frequency and power by the ratio of the new divider to the old one. For example,
        /// going from 1 to 4 gives a ratio of 4, so 200 becomes 50 and 39.56 becomes 9.89.
        /// </summary>
        public void SetPPDivider(int divider)
        {
            var Ratio = divider / State.TargetPpDivider;
            State.ActualOutputFrequency /= Ratio;
            State.ActualOutputPower /= Ratio;

            State.TargetPpDivider = divider;
            State.ActualPpDivider = divider;
        }

        /// <summary>
        /// Ignores the requested address and returns four bytes: the first is random in 0..53 and
        /// the second is 8. Read through ValueAsInt32, that is the first byte plus 2048.
        /// </summary>
        public GetRegisterResult GetRegister(GetRegisterParams address)
        {
            return new GetRegisterResult()
            {
                CommandResult = "Ok",
                Value = new List<byte>()
                {
                    (byte)(new Random().Next(0,54)),
                    8,
                    0,
                    0
                }
            };
        }

        public AdvancedData GetAdvancedData()
        {
            return AdvState.DeepCloneUsingJsonSerialization();
        }

        public SetRegisterResult SetRegister(SetRegisterParams address)
        {
            return new SetRegisterResult
            {
                CommandResult = "Ok",
            };
        }

        /// <summary>
        /// Values outside 10..100 inclusive are silently ignored. Otherwise the actual and target
        /// values are set together at once.
        /// </summary>
        public void SetAttenuator(double percent)
        {
            if (percent < 10 || percent > 100)
                return;

            State.ActualAttenuatorPercentage = percent;
            State.TargetAttenuatorPercentage = percent;
        }

        public void SetCompressorDuration(double duration)
        {
            // Durations whose magnitude is below 250 are ignored, so 300 and -300 are stored but
            // 100 is not.
            if (Math.Abs(duration) < 250)
                return;
            State.ActualPulseDuration = duration;
            State.TargetPulseDuration = duration;
        }
    }
}
