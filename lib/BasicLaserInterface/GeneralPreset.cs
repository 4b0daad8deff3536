namespace BasicLaserInterface
{
    /// <summary>
    /// A laser preset; PresetIndex is the index that ExecutePreset takes.
    /// </summary>
    public class GeneralPreset
    {
        public string Name { get; set; }

        public double Power { get; set; }

        public double RepetitionRate { get; set; }

        public int PPDivider { get; set; }

        public double PulseEnergyMicroJoules { get; set; }

        public double AttenuatorPercentage { get; set; }

        public int PresetIndex { get; set; }

        public bool IsCurrentlyActive { get; set; }
    }
}
