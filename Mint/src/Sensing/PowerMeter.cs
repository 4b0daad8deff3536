/*
 * Turns raw readings for one numbered meter channel into MeasuredOutputValue results that carry a
 * calibrated power, an expected power and a validity flag. NewMeasurementAvailable optionally
 * smooths the reading with an alpha-beta filter. CalculateValue then applies offset and factor,
 * with optional temperature compensation. Meters with placement info also get a
 * wavelength-dependent calibration factor and a reference expectation for the active interaction.
 * Configuration is fetched from Injected on every access, so setting changes apply from the next
 * reading. Setters raise PropertyChanged for each dependent property so bindings refresh together.
 */
using PowerScanner.src.MeasurementData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Mint.OpticalSystem;
using Mint.Abstractions;
using Mint.Services;

namespace Mint.Sensing
{
    public class PowerMeter : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Set once by Dispose; after that NewMeasurementAvailable ignores every reading.
        /// </summary>
        private bool disposedValue;
        private double lastPowerRaw;

        #region PropertyChanged event
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Public and internal properties

        /// <summary>
        /// Injected must already serve a configuration for this index, because the filter
        /// parameters are read from it here.
        /// </summary>
        public PowerMeter(IPowerMeterInjection injected, int index)
        {
            this.Index = index;
            this.Injected = injected;

            this.Filter = new AlphaBetaFilter();
            this.Filter.SetParams(Configuration.FilterParamA, Configuration.FilterParamB);
        }

        /// <summary>
        /// Leaves Injected and Filter unset, so members that read Configuration or Filter need the
        /// other constructor.
        /// </summary>
        public PowerMeter()
        {
        }

        public int Index { get; }

        protected IPowerMeterInjection Injected { get; }

        public double LastPowerRaw
        {
            get => lastPowerRaw;
            private set
            {
                // Exact equality is used, so a repeated identical reading raises no notification.
                if (lastPowerRaw == value) return;
                lastPowerRaw = value;
                OnPropertyChanged(nameof(LastPowerRaw));

            }
        }

        /// <summary>
        /// Reflects the latest measurement even when it is invalid; LastValidPower keeps the most
        /// recent valid one instead.
        /// </summary>
        public double LastPower => LastPowerMeasurement.Value;

        public double LastValidPower => LastValidPowerMeasurement.Value;

        public bool HasValidLastPower => LastPowerMeasurement.IsValid;
        private IFilter1D Filter { get; }

        /// <summary>
        /// Private backing property that raises notifications for the public measurement and the
        /// values derived from it.
        /// </summary>
        private MeasuredOutputValue _LastPowerMeasurement
        {
            get => lastPowerMeasurement;
            set
            {
                if (Equals(lastPowerMeasurement, value)) return;
                lastPowerMeasurement = value;
                OnPropertyChanged(nameof(LastPowerMeasurement));
                OnPropertyChanged(nameof(LastPower));
                OnPropertyChanged(nameof(HasValidLastPower));
                OnPropertyChanged(nameof(_LastPowerMeasurement));
            }
        }

        public MeasuredOutputValue LastValidPowerMeasurement
        {
            get => lastValidPowerMeasurement;
            set
            {
                if (Equals(lastValidPowerMeasurement, value)) return;
                lastValidPowerMeasurement = value;
                OnPropertyChanged(nameof(LastValidPower));
                OnPropertyChanged(nameof(LastValidPowerMeasurement));
            }
        }
        /// <summary>
        /// An invalid measurement replaces LastPowerMeasurement but leaves
        /// LastValidPowerMeasurement at its previous value.
        /// </summary>
        public MeasuredOutputValue LastPowerMeasurement
        {
            get => _LastPowerMeasurement;
            set
            {                

                if (Equals(LastPowerMeasurement, value)) return;

                _LastPowerMeasurement = value;

                if (value.IsValid) LastValidPowerMeasurement = value;

                OnPropertyChanged(nameof(LastPower));
                OnPropertyChanged(nameof(HasValidLastPower));
                OnPropertyChanged(nameof(LastPowerMeasurement));

            }
        }

        /// <summary>
        /// Compensation scales factor and offset by a percent-per-degree delta. Example: Factor 2,
        /// FactorTemperatureRelativeDelta 0.5, nominal 25, ambient 35 gives difference 10 and
        /// factor 2*(100-5)/100 = 1.9. With Offset 1 and zero offset delta, raw 10 yields
        /// (10-1)*1.9 = 17.1.
        /// </summary>
        protected double CalculatePowerFromOffsetAndFactor(double raw)
        {
            if (Configuration.IsTemperatureCompensationEnabled)
            {
                var ambientSensor = Injected.MaybeGetAmbientSensorData(Configuration.TemperatureCompensationSensorIndex);

                // Without a usable ambient reading (missing, inactive, NaN, or outside 3 to 110),
                // the uncompensated formula is used.
                if (ambientSensor == null || !ambientSensor.IsCurrentlyActive || double.IsNaN(ambientSensor.MeasuredValue) || ambientSensor.MeasuredValue < 3 || ambientSensor.MeasuredValue > 110)
                {
                    return CalculatePowerFromOffsetAndFactorSimple(raw);
                }

                double difference = ambientSensor.MeasuredValue - Configuration.NominalTemperature;

                double correctedFactor = Configuration.Factor * (100 - (difference * Configuration.FactorTemperatureRelativeDelta)) / 100;
                double correctedOffset = Configuration.Offset * (100 - (difference * Configuration.OffsetTemperatureRelativeDelta)) / 100;

                return (raw - correctedOffset) * correctedFactor;
            }

            return CalculatePowerFromOffsetAndFactorSimple(raw);
        }

        private double CalculatePowerFromOffsetAndFactorSimple(double raw)
        {
            // Example: raw 5, Offset 1, Factor 2 gives (5-1)*2 = 8.
            return (raw - Configuration.Offset) * Configuration.Factor;
        }

        /// <summary>
        /// Readings may arrive for other channels; only those whose index equals this meter's Index
        /// are processed.
        /// </summary>
        public void NewMeasurementAvailable(int index, Double value)
        {            
            if (disposedValue) return;
            if (index != Index) return;

            // Parameters are re-applied on each reading so edited filter settings take effect
            // immediately.
            Filter.SetParams(Configuration.FilterParamA, Configuration.FilterParamB);

            if (Configuration.IsFilterEnabled)
            {
                Filter.OnNewData(DateTime.UtcNow, value);
            }

            // With filtering disabled the filter is not fed, and the unfiltered value becomes
            // LastPowerRaw.
            LastPowerRaw = Configuration.IsFilterEnabled ? Filter.LastEstimate : value;
            this.LastPowerMeasurement = CalculateValue(LastPowerRaw);

        }

        public PowerMeterConfiguration Configuration => Injected.Configuration(Index);

        private MeasuredOutputValue lastPowerMeasurement = MeasuredOutputValue.NotMeasuring(0, 0);
        private MeasuredOutputValue lastValidPowerMeasurement = MeasuredOutputValue.NotMeasuring(0, 0);

        /// <summary>
        /// Reference-only meters skip the shutter check, so shuttersOk stays true and power stays
        /// 0. Without placement info and with no wavelength set on the output, the result is a
        /// NotMeasuring value carrying power and raw.
        /// </summary>
        protected MeasuredOutputValue CalculateValue(double raw)
        {            
            bool shuttersOk = true;

            var power = 0.0;

            if (!Configuration.IsReferenceOnly)
            {
                shuttersOk = AreShuttersInCorrectState();
                power = CalculatePowerFromOffsetAndFactor(raw);
            }

            if (this.Configuration.HasPlacementsInfo)
            {                
                return CalculateValueForMeterWithPlacementInfo(raw, shuttersOk);
            }
            else
            {
                if (!Injected.Output.IsWavelengthSet) return MeasuredOutputValue.NotMeasuring(power, raw);
                return CalculateValueForMeterWithNoPlacementInfo(raw, shuttersOk);
            }
        }

        /// <summary>
        /// Chooses the placement matching the current output interaction, derives the interaction
        /// actually measured, and looks up a calibration factor at its wavelength. If no placement
        /// matches, the measured interaction is empty and the factor is NaN, so a
        /// wavelength-calibrated meter returns NotMeasuring.
        /// </summary>
        private MeasuredOutputValue CalculateValueForMeterWithPlacementInfo(double rawPower, bool shuttersOk)
        {            
            var powerWithCommonCorrectionsApplied = CalculatePowerFromOffsetAndFactor(rawPower);
            var interactionToMeasure = FindInteractionToMeasure(Configuration.Placements, Injected.Output.Interaction);
            var measuredInteraction = GetMeasuredInteraction(interactionToMeasure, Injected.Output.Interaction);

            var data = GetCalibrationInfo(interactionToMeasure, measuredInteraction);
            var wavelength = data.Wavelength;

            double value;

            if (Configuration.IsWavelengthCalibrated)
            {
                if (double.IsNaN(data.Factor)) return MeasuredOutputValue.NotMeasuring(powerWithCommonCorrectionsApplied, rawPower);
                // Calibration multiplies the already offset-and-factor corrected power, so both
                // corrections stack.
                value = data.Factor * powerWithCommonCorrectionsApplied;
            }            
            else
            {
                value = CalculatePowerFromOffsetAndFactor(rawPower);
            }            

            var expectedValue = FindExpectedPower(Injected.Output.Interaction, data.Wavelength, interactionToMeasure);            

            // Expected power is scaled by the injected multiplier. A NaN expectation stays NaN.
            var expectedWithoutOverridesAndWithMultiplier = Injected.ExpectedPowerMultiplier * expectedValue;

            return new MeasuredOutputValue
            {
                Wavelength = wavelength,
                Interaction = measuredInteraction,
                Value = value,
                RawValue = rawPower,
                ExpectedValue = expectedWithoutOverridesAndWithMultiplier,
                IsValid = ResolveIsMeasurementValid(shuttersOk)
            };
        }

        /// <summary>
        /// A reading is valid only when the laser output is open or unknown and all required
        /// shutters match. If a pulse picker value is required and the current value is known, the
        /// two must be equal. An unknown current value does not invalidate the reading.
        /// </summary>
        private bool ResolveIsMeasurementValid(bool shuttersOk)
        {
            if (Injected.IsLaserOutputOpenOrUnknown && shuttersOk) // MUST be done ALWAYS, non-dependable from other causes
            {
                if (Configuration.HasRequiredPulsePicker)
                {
                    if (Injected.LaserPulsePicker.HasValue)
                    {
                        return Injected.LaserPulsePicker.Value == Configuration.RequiredPulsePickerValue;
                    }
                    else
                    {
                        return true; // pulse picker has not been defined... so don't use it
                    }
                }


                return true; // no requirements
            }
            return false;
        }

        /// <summary>
        /// Without placement info there is no wavelength or interaction. The expectation comes from
        /// a fixed configured constant instead of reference data.
        /// </summary>
        private MeasuredOutputValue CalculateValueForMeterWithNoPlacementInfo(double raw, bool shuttersOk)
        {
            var expectedValue = double.NaN;

            // A constant of 0 means no expectation, leaving NaN. Example: constant 5 with
            // multiplier 0.8 gives 4.
            if (Configuration.ExpectedConstantValue != 0)
            {
                expectedValue = Configuration.ExpectedConstantValue * Injected.ExpectedPowerMultiplier;
            }

            var powerWithCommonCorrectionsApplied = CalculatePowerFromOffsetAndFactor(raw);

            var retVal = new MeasuredOutputValue
            {
                Wavelength = double.NaN,
                Interaction = string.Empty,
                Value = powerWithCommonCorrectionsApplied,
                RawValue = raw,
                ExpectedValue = expectedValue,
                IsValid = ResolveIsMeasurementValid(shuttersOk)
            };

            return retVal;
        }

        /// <summary>
        /// Returns true for an empty requirement list. Each required shutter found in
        /// Injected.Shutters must have the required open state. Required shutters absent from that
        /// list are ignored.
        /// </summary>
        private bool AreShuttersInCorrectState()
        {
            if (Configuration.RequiredShutters.Any())
            {
                var shutters = Injected.Shutters;

                foreach (var shutter in Configuration.RequiredShutters)
                {
                    var found = shutters.Shutters.FirstOrDefault(d => d.Index == shutter.Index);
                    if (found != null)
                    {
                        if (found.IsShutterOpen != shutter.RequiredStateIsOpen)
                        {
                            return false;
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Carries the wavelength and calibration factor found for a measured interaction. NaN
        /// marks a value that could not be determined.
        /// </summary>
        private class Bag0
        {
            public double Wavelength { get; set; } = double.NaN;
            public double Factor { get; set; } = double.NaN;
            public double Offset { get; set; } = double.NaN;
            public SensorLocation Placement { get; set; } = new SensorLocation();

            public static Bag0 Invalid()
            {
                return new Bag0() { Factor = double.NaN, Wavelength = double.NaN };
            }
        }

        /// <summary>
        /// Returns an all-NaN result when no wavelength is set, the measured interaction is blank,
        /// or its wavelength cannot be found.
        /// </summary>
        private Bag0 GetCalibrationInfo(SensorLocation placement, string measuredInteraction)
        {
            if (!Injected.Output.IsWavelengthSet) return Bag0.Invalid();            
            if (string.IsNullOrWhiteSpace(measuredInteraction)) return Bag0.Invalid();
            var measuredWavelength = FindWavelengthForMeasuredInteraction(Injected.Output, measuredInteraction);
            if (double.IsNaN(measuredWavelength)) return Bag0.Invalid();            

            // Candidate curves either match the measured interaction or have a blank target.
            // Ordering by target length descending makes the most specific target win over the
            // blank catch-all of length 0.
            var usedCurve = Configuration.CalibrationCurves
                .Where(d => d.TargetInteraction.DoesExpandedInteractionMatch(measuredInteraction) || string.IsNullOrWhiteSpace(d.TargetInteraction))
                .OrderByDescending(d => d.TargetInteraction.Length)
                .FirstOrDefault();


            
            // With no candidate curve the wavelength is still reported, but the factor stays NaN.
            if (usedCurve == null) return new Bag0() { Wavelength = measuredWavelength, Factor = double.NaN };                            

            var calibrationFromCurve = CurvePointHelpers.CalculateOutputAtSpecificWavelength(measuredWavelength, usedCurve.Points);

            return new Bag0() { Wavelength = measuredWavelength, Factor = calibrationFromCurve, Offset = 0 };
        }
       
        /// <summary>
        /// Looks up the reference interaction by name, ignoring case. Only already measured points
        /// are used, sorted by wavelength. A wavelength outside their range, or a missing
        /// reference, yields NaN.
        /// </summary>
        private double FindExpectedPower (string interaction, double measuredWavelength, SensorLocation placement)
        {
            var comparedInteractionName = GetComparedInteraction(placement, interaction);

            var interactionExpected = Injected.ReferenceMeasurements.Interactions.FirstOrDefault(d =>
                    d.GivenName.ToUpperInvariant() ==
                    comparedInteractionName.ToUpperInvariant());



            var expectedValue = double.NaN;

            if (interactionExpected != null)
            {
                var points = interactionExpected.Points.Where(d => d.AlreadyMeasured).OrderBy(d => d.Wavelength).ToList();

                if (points.Any() && measuredWavelength >= points.First().Wavelength &&
                    measuredWavelength <= points.Last().Wavelength)
                {
                    var found = points.FirstOrDefault(d => d.Wavelength == measuredWavelength);

                    if (found != null)
                    {
                        expectedValue = found.PowerMinusBackground;
                        return expectedValue;
                    }

                    // endPoint is the nearest point at or below the wavelength and startPoint the
                    // nearest at or above. Example: 800 nm→10 and 820 nm→20 interpolate at 805 nm
                    // to 12.5.
                    var endPoint =
                        points.Last(d => d.Wavelength <= measuredWavelength);
                    var startPoint = points.First(d => d.Wavelength >= measuredWavelength);
                    expectedValue =
                        EvmeVia.Software.NumericTools.InterpolateLinear(new[] { endPoint.Wavelength, startPoint.Wavelength },
                            new[] { endPoint.PowerMinusBackground, startPoint.PowerMinusBackground }, measuredWavelength);
                }
            }

            return expectedValue;
        }

        #endregion


        #region Private methods

       
        /// <summary>
        /// Placements are ranked by the device index of their When pattern, highest first, then by
        /// pattern length, longest first. The first one whose pattern matches the interaction wins,
        /// or null if none match.
        /// </summary>
        private static SensorLocation FindInteractionToMeasure(IEnumerable<SensorLocation> sensor,
            string interaction)
        {
            var bestMatch = sensor.Select(d => Tuple.Create(d,
                        Matches(d.When, interaction)))
                    .OrderByDescending(d => d.Item1.When.CalculateDeviceIndex())
                    .ThenByDescending(d => d.Item1.When.Length)
                    .FirstOrDefault(d => d.Item2);

            if (bestMatch == null) return null;

            return bestMatch.Item1;
        }
        /// <summary>
        /// For each stage starting with "(M", reads the motor number. If that motor's target
        /// position equals its named position, "(M&lt;n&gt;)" is rewritten to
        /// "(&lt;ShortName&gt;)", so "(M3)" with short name X becomes "(X)". Stages whose motor is
        /// unknown or off a named position are left as they are.
        /// </summary>
        private string ReplaceMotorPositionTokens(string interaction)
        {
            var interactionSplitInited = interaction.SplitFullInteraction().Where(d => d.StartsWith("(M")).ToList();
            if (interactionSplitInited.Count == 0) return interaction;
            var replacement = interaction;

            var regex = new System.Text.RegularExpressions.Regex(@"\(M(\d+)\)");

            foreach (var init in interactionSplitInited)
            {
                var match = regex.Match(init);

                if (match.Success)
                {
                    var motorId = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    var motor = Injected.MaybeGetMotor(motorId);
                    if (motor != null)
                    {
                        if (motor.TargetPositionIsNamed && motor.TargetNamedPosition.Position == motor.TargetPosition)
                        {
                            var replacementText = "(" + motor.TargetNamedPosition.ShortName + ")";

                            replacement = replacement.Replace(match.Value, replacementText);
                        }
                    }
                }

            }


            return replacement;
        }
        /// <summary>
        /// Trims the output interaction to the device index of the measured interaction. If they
        /// match, that device's output wavelength is returned.
        /// </summary>
        private static double FindWavelengthForMeasuredInteraction(OutputData outputData, string measuredInteraction)
        {
            var sample = measuredInteraction.CalculateDeviceIndex();
            var shrinkedInteraction = outputData.Interaction.ShrinkOrExtendForSpecificDevice(sample);
            var shrinkedAImp = outputData.ActualInteraction.ShrinkOrExtendForSpecificDevice(sample);

            if (shrinkedInteraction.DoesExpandedInteractionMatch(measuredInteraction))
            {
                return outputData.OpticalDeviceOutputs[sample];
            }



            // Otherwise an answer is possible only when some stage of the actual interaction holds
            // several simple overrides. The signal wavelength is returned if the last override of
            // its device-0 form equals the measured interaction.
            bool atLeastOneOverride = outputData.ActualInteraction.SplitFullInteraction()
                .Any(d => d.SplitOneStageToSimpleOverrides().Count > 1);


            if (atLeastOneOverride)
            {
                var splittedAImp = outputData.ActualInteraction.ShrinkOrExtendForSpecificDevice(0).SplitOneStageToSimpleOverrides();

                
                if(splittedAImp.Count > 0 && splittedAImp.Last() == measuredInteraction)
                {
                    return outputData.SignalWavelength;
                }
                else
                {
                    Serilog.Log.Warning($"PowerMeter: Try to find wavelength for measured interaction {measuredInteraction}, overrides not implemented");
                    return double.NaN;
                }
            }

            return double.NaN;
        }


        /// <summary>
        /// A blank or Star Measure means the current interaction is measured as is; a null
        /// placement gives an empty string.
        /// </summary>
        private static string GetMeasuredInteraction(SensorLocation sensorOrNull, string interaction)
        {
            if (sensorOrNull == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(sensorOrNull.Measure) || 
                sensorOrNull.Measure == InteractionSH.Star) return interaction;
            return sensorOrNull.Measure;
        }
        /// <summary>
        /// Works like GetMeasuredInteraction for CompareWith, but an explicit value also has its
        /// motor tokens replaced by named positions.
        /// </summary>
        private string GetComparedInteraction(SensorLocation sensorOrNull, string interaction)
        {
            if (sensorOrNull == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(sensorOrNull.CompareWith) ||
                sensorOrNull.CompareWith == InteractionSH.Star) return interaction;
            return ReplaceMotorPositionTokens(sensorOrNull.CompareWith);
        }
        #endregion

        #region Validation

        /// <summary>
        /// Wraps the expanded-interaction match used when ranking placements.
        /// </summary>
        private static bool Matches(string when, string interaction)
        {
            return when.DoesExpandedInteractionMatch(interaction);
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases nothing; it only sets the flag that stops further readings from being
        /// processed, and repeated calls have no further effect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
