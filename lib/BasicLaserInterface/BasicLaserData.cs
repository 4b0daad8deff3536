namespace BasicLaserInterface
{
    /// <summary>
    /// Laser state in the units of the laser API (power in W, repetition rate in kHz, energy in uJ).
    /// </summary>
    public class BasicLaserData
    {
        public bool IsOutputEnabled { get; set; }

        public int PulsePickerDivider { get; set; }

        public double AttenuatorPercentage { get; set; }

        public double TargetAttenuatorPercentage { get; set; }

        public double Power { get; set; }

        public double RepetitionRate { get; set; }

        public double PulseEnergy { get; set; }

        public LaserStatus ActualStatus { get; set; }

        public int SelectedPresetIndex { get; set; }
    }
}
