/*
 * Fills in the PowerMeterBase hooks with in-memory state. The range and filter setters only store
 * the index and always succeed, and the matching getters return it. The open, start, stop and
 * close hooks do nothing beyond reporting success. GetPower builds each reading from the hinted
 * power, the stored filter index and the base class's PowerRanges entry for the stored range
 * index.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PowerMeters
{
    /// <summary>
    /// In-code power meter for demos and tests: accepts any serial number and, through the
    /// acquisition loop of <see cref="PowerMeterBase"/>, reads the power given by
    /// <see cref="HintPower"/> every 100 ms with 1 % noise, scaled by the active filter. A power
    /// above the active range reads NaN (over range).
    /// </summary>
    public class FakePowerMeter : PowerMeterBase
    {
        /// <summary>
        /// Four range labels; GetPowerRangesMax hands out a copy, so callers can't change this
        /// shared list.
        /// </summary>
        private static readonly List<string> Ranges = new List<string> { "3 mW", "30 mW", "300 mW", "3 W" };
        /// <summary>
        /// Transmission per filter, in the order GetFilters lists them: None passes all of the
        /// power, ND1 a tenth.
        /// </summary>
        private static readonly List<double> FilterTransmissions = new List<double> { 1, 0.1 };
        /// <summary>
        /// Random is not thread-safe, hence the lock around its use in GetPower.
        /// </summary>
        private readonly Random random = new Random();
        private double hintedPowerW;
        /// <summary>
        /// -1 means no range has been chosen yet; GetPower then skips the over-range check.
        /// </summary>
        private int powerRangeIndex = -1;
        private int wavelengthRangeIndex = -1;
        /// <summary>
        /// -1 until a filter is set; GetPower treats it as filter 0.
        /// </summary>
        private int filterIndex = -1;

        /// <summary>
        /// Sets the power in watts that the meter reads from now on.
        /// </summary>
        public void HintPower(double powerW)
        {
            hintedPowerW = powerW;
        }

        protected override double? GetPower()
        {
            // The sleep paces the readings at about one per 100 ms.
            Thread.Sleep(100);
            // Example: a hint of 0.5 W with filter 1 gives 0.05 W.
            var power = hintedPowerW * FilterTransmissions[Math.Max(filterIndex, 0)];
            if (powerRangeIndex >= 0 && power > PowerRanges[powerRangeIndex].maxValue)
                return double.NaN;
            lock (random)
                return power * (1 + 0.01 * (random.NextDouble() - 0.5));
        }

        protected override bool SetPowerRange(int index)
        {
            powerRangeIndex = index;
            return true;
        }

        protected override bool SetWavelengthRange(int index)
        {
            // The wavelength range is stored and reported back but does not affect the reading.
            wavelengthRangeIndex = index;
            return true;
        }

        protected override bool SetFilterIndex(int index)
        {
            filterIndex = index;
            return true;
        }

        protected override int GetPowerRange() => powerRangeIndex;

        protected override int GetWavelengthRange() => wavelengthRangeIndex;

        protected override int GetFilterIndex() => filterIndex;

        protected override List<string> GetPowerRangesMax() => new List<string>(Ranges);

        protected override List<Filter> GetFilters() => new List<Filter> { new Filter { Name = "None" }, new Filter { Name = "ND1" } };

        protected override List<string> GetWavelengthRanges() => new List<string> { "190-1100 nm", "1100-2500 nm" };

        protected override List<string> GetSerialNumbers() => new List<string> { "FakePM001" };

        protected override string GetManufacturerName() => "Fake";

        protected override void OpenAllDevices()
        {
        }

        /// <summary>
        /// Always 1, the single serial number listed above.
        /// </summary>
        protected override int GetNumberOfDevices() => GetSerialNumbers().Count;

        protected override bool StartPowerMeter(string SerialNumber) => true;

        protected override void GetReadyToStop()
        {
        }

        protected override bool ClosePowerMeter(string SerialNumber) => true;

        protected override void CreateWrapper()
        {
        }

        protected override void DisposeWrapper()
        {
        }

        protected override bool RequiresLaserRepetitionRate => false;

        /// <summary>
        /// No repetition rate is needed, and setting one reports failure.
        /// </summary>
        protected override bool SetLaserRepetitionRate(double repetitionRatekHz) => false;

        public override PowerMeterMeasurementType UnitType => PowerMeterMeasurementType.Power;

        public override PowerMeterDescription GetDeviceDescription()
        {
            // The base class's SerialNumber serves as both the device and the sensor serial.
            return new PowerMeterDescription { DeviceName = ManufacturerName + " power meter", DeviceSN = SerialNumber, SensorSN = SerialNumber };
        }
    }
}
