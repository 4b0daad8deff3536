/*
 * Simulates a laser behind IBasicLaserControl entirely in memory, with two fixed presets and one
 * mutable BasicLaserData. Commands change the status at once and finish their work in delayed
 * background tasks, which also set three reference values. GetBasicData derives power, energy and
 * repetition rate from those references plus up to ±2% noise, regenerated at most once per
 * StateChangePeriod. Callers receive the live state and preset objects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BasicLaserInterface;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class DemoCarbide : IBasicLaserControl
    {
        /// <summary>
        /// Baselines written by the delayed tasks and read by GetBasicData. They are zero until a
        /// preset finishes applying and again after standby, so the reported values are zero then.
        /// </summary>
        double _ReferencePower;

        double _ReferenceReprate;

        double _ReferenceEnergy;

        /// <summary>
        /// Defaults to DateTime.MinValue, so the first GetBasicData call always regenerates the
        /// values.
        /// </summary>
        private DateTime LastStateUpdateTime;

        /// <summary>
        /// Each preset's PresetIndex equals its list position, so ExecutePreset's index and
        /// SelectedPresetIndex both address the list directly.
        /// </summary>
        List<GeneralPreset> DemoPresets = new List<GeneralPreset>()
            {
                new GeneralPreset()
                {
                    Name = "OPA preset",
                    Power = 5,
                    RepetitionRate = 100,
                    PPDivider = 1,
                    PulseEnergyMicroJoules = 50,
                    AttenuatorPercentage = 100,
                    PresetIndex = 0
                },
                new GeneralPreset()
                {
                    Name = "OPA preset #2",
                    Power = 10,
                    RepetitionRate = 100,
                    PPDivider = 2,
                    PulseEnergyMicroJoules = 100,
                    AttenuatorPercentage = 50,
                    PresetIndex = 1
                }
            };

        BasicLaserData CurrentLaserState = new BasicLaserData()
        {
            IsOutputEnabled = false,
            PulsePickerDivider = 1,
            AttenuatorPercentage = 100,
            Power = 0,
            RepetitionRate = 0,
            PulseEnergy = 0,
            ActualStatus = LaserStatus.Standby,
            SelectedPresetIndex =0,
            TargetAttenuatorPercentage = 100

        };

        TimeSpan StateChangePeriod = TimeSpan.FromSeconds(1);
        public DemoCarbide()
        {

        }

        public void DisableOutput()
        {
            CurrentLaserState.IsOutputEnabled = false;
        }

        public void EnableOutput()
        {
            CurrentLaserState.IsOutputEnabled = true;
        }

        /// <summary>
        /// The status becomes Housekeeping immediately. After 2 seconds the preset's values are
        /// copied in, output is disabled and the status becomes Operational. An index outside 0..1
        /// throws inside the task rather than to the caller. For preset 1 the repetition rate is
        /// 100 / 2 = 50.
        /// </summary>
        public void ExecutePreset(int presetIndex)
        {
            CurrentLaserState.ActualStatus = LaserStatus.Housekeeping;

            Task.Run(async () => {
                await Task.Delay(2000);
                CurrentLaserState.PulsePickerDivider = DemoPresets[presetIndex].PPDivider;
                CurrentLaserState.Power = DemoPresets[presetIndex].Power;
                CurrentLaserState.PulseEnergy = DemoPresets[presetIndex].PulseEnergyMicroJoules;
                CurrentLaserState.RepetitionRate = (DemoPresets[presetIndex].RepetitionRate / DemoPresets[presetIndex].PPDivider);
                CurrentLaserState.SelectedPresetIndex = presetIndex;
                CurrentLaserState.IsOutputEnabled = false;
                CurrentLaserState.ActualStatus = LaserStatus.Operational;
                CurrentLaserState.TargetAttenuatorPercentage = DemoPresets[presetIndex].AttenuatorPercentage;
                CurrentLaserState.AttenuatorPercentage = DemoPresets[presetIndex].AttenuatorPercentage;

                _ReferencePower = DemoPresets[presetIndex].Power;
                _ReferenceEnergy = DemoPresets[presetIndex].PulseEnergyMicroJoules;
                _ReferenceReprate = DemoPresets[presetIndex].RepetitionRate / DemoPresets[presetIndex].PPDivider;

            });
        }

        public BasicLaserData GetBasicData()
        {

            if(DateTime.Now - LastStateUpdateTime > StateChangePeriod)
            {
                LastStateUpdateTime = DateTime.Now;
                // A value in [-1, 1). Power and energy share it so they move together, while the
                // repetition rate moves the opposite way at half the amplitude.
                var RandomFactor = (new Random().NextDouble() - 0.5) * 2;

                // Example: preset 0 at 50 percent attenuation with a factor of 0.5 gives 1.01 * 5
                // * 50 / 100 = 2.525.
                CurrentLaserState.Power = (1 + 0.02 * RandomFactor) * _ReferencePower * CurrentLaserState.AttenuatorPercentage / 100;
                CurrentLaserState.PulseEnergy = (1 + 0.02 * RandomFactor) * _ReferenceEnergy * CurrentLaserState.AttenuatorPercentage / 100;
                CurrentLaserState.RepetitionRate = (1 - 0.01 * RandomFactor) * _ReferenceReprate;
            }

            return CurrentLaserState;
        }

        public List<GeneralPreset> GetPresets()
        {
            // Flags only the preset whose PresetIndex equals SelectedPresetIndex, changing the
            // shared preset objects in place.
            DemoPresets.ForEach(x => x.IsCurrentlyActive = (x.PresetIndex == CurrentLaserState.SelectedPresetIndex));
            return DemoPresets;
        }

        public void GoToStandby()
        {
            // The status changes now; the Standby status and the zeroed references follow 2
            // seconds later.
            CurrentLaserState.ActualStatus = LaserStatus.GoingToStandby;

            Task.Run(async () => {
                await Task.Delay(2000);
                CurrentLaserState.ActualStatus = LaserStatus.Standby;
                _ReferencePower = 0;
                _ReferenceEnergy = 0;
                _ReferenceReprate = 0;

            });
        }

        public void SetAttenuatorPercentage(double value)
        {
            // The target changes at once and the actual value follows 500 ms later, so callers can
            // see the two differ in between.
            CurrentLaserState.TargetAttenuatorPercentage = value;

            Task.Run(async () => {
                await Task.Delay(500);
                CurrentLaserState.AttenuatorPercentage = value;

            });
        }

        public void SetPPDivider(int value)
        {
            // After 300 ms, the reference repetition rate becomes the selected preset's rate
            // divided by the new divider, e.g. 100 / 4 = 25. The power and energy references are
            // left unchanged.
            Task.Run(async () => {
                await Task.Delay(300);
                CurrentLaserState.PulsePickerDivider = value;
                _ReferenceReprate = DemoPresets[CurrentLaserState.SelectedPresetIndex].RepetitionRate / value;

            });
        }

        public void ShutDown()
        {
            GoToStandby();
        }
    }
}
