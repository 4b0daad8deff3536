/*
 * Exposes wavelength control over WCF by forwarding each call to one WavelengthControl held in a
 * field: reading the current output snapshot, setting target wavelengths or presets, checking
 * whether requests can be met, and converting between signal and idler wavelengths. Every set and
 * obsolete variant ends in SetTargetWavelength, differing only in which request flags are forced
 * on first. GetOpticalSystemData is the one member that does more: it bundles current and previous
 * output with change messages and stamps a SHA-1 hash of their JSON. Members rely on Control
 * having been supplied through the internal constructor.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.ServiceModel;
using ApplicationInsightsWeaver;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Newtonsoft.Json;

namespace Mint.Services
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF route every call from every client to one instance, so
    /// all callers share the same Control; IncludeExceptionDetailInFaults sends exception details
    /// back inside faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class WavelengthService : IWavelengthService, IPublicAPIWavelengthService
    {
        /// <summary>
        /// Every service member dereferences this; only the internal constructor assigns it.
        /// </summary>
        private WavelengthControl Control;
        internal WavelengthService(WavelengthControl wavelengthControl)
        {
            Control = wavelengthControl;
        }

        public WavelengthService()
        {
        }


        /// <summary>
        /// Returns the snapshot of the output as it was before the latest change; any exception
        /// from the property propagates unchanged.
        /// </summary>
        private OutputData GetPreviousOuput()
        {
            OutputData res;
            try
            {
                res = Control.PreviousOutputSnapshot;
            }
            catch (Exception ex)
            {
                throw;
            }

            return res;
        }

        [IgnoreTelemetry]
        public OutputData GetOutput()
        {
            // Each call reads OutputSnapshot afresh, so GetMessages, GetOutputInteraction and
            // GetOutputWavelength each take a separate read, and two of them called in a row may
            // see different snapshots if the output changes between calls.
            return Control.OutputSnapshot;
        }

        [IgnoreTelemetry]
        public List<MessageData> GetMessages()
        {
            return GetOutput().Messages;
        }

        [IgnoreTelemetry]
        public string GetOutputInteraction()
        {
            return GetOutput().Interaction;
        }

        [IgnoreTelemetry]
        public double GetOutputWavelength()
        {
            return GetOutput().Wavelength;
        }

        [IgnoreTelemetry]
        public OpticalSystemData GetOpticalSystemData()
        {
            // Output and PreviousOutput come from two separate reads, so they are not taken
            // atomically with respect to a concurrent change.
            var data = new OpticalSystemData
            {
                Output = GetOutput(),
                PreviousOutput = GetPreviousOuput(),
                WavelengthChangeMessages = Control.LastWavelengthChangeMessages
            };
            // Serialization happens before any hash field is set, so the JSON holds StateHash and
            // the three configuration hashes at their default values and StateHash depends only on
            // the output, previous output and change messages.
            var serialized = JsonConvert.SerializeObject(data);

            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                // BitConverter.ToString renders bytes as hyphen-separated uppercase hex such as
                // "0A-1B"; the 20-byte SHA-1 digest gives 59 characters, and removing the hyphens
                // leaves 40.
                string hashString = BitConverter.ToString(sha1.ComputeHash(serialized.ToStream()));
                data.StateHash = hashString.Replace("-", "");
            }

            // The configuration hashes are copied from Control after hashing, so they are reported
            // alongside StateHash but never feed into it.
            data.OpticalSystemConfHash = Control.OpticalConfHash;
            
            data.SeparationSystemConfHash = Control.SeparationConfHash;

            data.SensingSystemConfHash = Control.SensingConfHash;

            return data;
        }

        [IgnoreTelemetry]
        public List<WavelengthCalculationResult> GetPossibleOutputsForWavelength(double wavelength)
        {
            // Calculates candidate results for a wavelength and, going by its name alone, does not
            // change the output.
            return Control.GetPossibleOutputs(wavelength);
        }

        /// <summary>
        /// Forwards exactly as SetWavelength does; both take the request unchanged.
        /// </summary>
        public WavelengthCalculationResult SetOutput(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public WavelengthCalculationResult SetPreset(PresetData wavelengthData)
        {
            try
            {
                return Control.SetPreset(wavelengthData);
            }
            catch (Exception EX)
            {
                throw;
            }
        }

        public WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public WavelengthCalculationResult SetWavelengthUsingAnyInteraction(double wavelength)
        {
            try
            {
                // Builds a single-interaction request with "*" as the interaction; how that value
                // is matched is decided inside SetTargetWavelength.
                return Control.SetTargetWavelength(new WavelengthDataSingleInteraction()
                {
                    Wavelength = wavelength,
                    Interaction = "*"
                });
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        [Obsolete]
        public WavelengthCalculationResult SetOutputForBackgroundMeasurement(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                // The flag is written onto the received request object itself before it follows
                // the same path as SetWavelength.
                wavelengthData.SetForBackground = true;
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public WavelengthCalculationResult SetOutputMultipleInteractions(WavelengthDataMultipleInteractions wavelengthData)
        {
            try
            {
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        [Obsolete]
        public WavelengthCalculationResult SetOutputNoSeparation(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                // Forces IgnoreSeparation on the request and otherwise behaves like SetWavelength.
                wavelengthData.IgnoreSeparation = true;
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        [Obsolete]
        public WavelengthCalculationResult SetOutputForBackgroundMeasurementNoSeparation(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                // Both flags are forced on, combining the two previous obsolete variants.
                wavelengthData.IgnoreSeparation = true;
                wavelengthData.SetForBackground = true;
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        [Obsolete]
        public WavelengthCalculationResult SetOutputMultipleInteractionsNoSeparation(WavelengthDataMultipleInteractions wavelengthData)
        {
            try
            {
                // Same as SetOutputMultipleInteractions but with IgnoreSeparation forced on.
                wavelengthData.IgnoreSeparation = true;
                return Control.SetTargetWavelength(wavelengthData);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        [IgnoreTelemetry]
        public List<BasicInteractionInfo> GetExpandedInteractions()
        {
            return Control.GetExpandedInteractions();
        }

        [Obsolete]
        public List<double?> ConvertSigToIdler(List<double> wavelengths)
        {
            try
            {
                // Uses the conversion that takes no source interaction; the explicit variants
                // below pass wavelengths.SourceInteraction instead.
                return Control.ConvertSigToIdlerNoInteraction(wavelengths);
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        [Obsolete]
        public List<double?> ConvertIdlerToSig(List<double> wavelengths)
        {
            try
            {
                return Control.ConvertIdlerToSigNoInteraction(wavelengths);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public List<double?> ConvertSigToIdlerExplicitInteraction(IdlerToSigConversion wavelengths)
        {
            try
            {
                // Both explicit conversions take an IdlerToSigConversion, even in this
                // signal-to-idler direction; the result list is nullable per element.
                return Control.ConvertSigToIdler(wavelengths.SourceInteraction, wavelengths.Wavelengths);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public List<double?> ConvertIdlerToSigExplicitInteraction(IdlerToSigConversion wavelengths)
        {
            try
            {
                return Control.ConvertIdlerToSig(wavelengths.SourceInteraction, wavelengths.Wavelengths);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData)
        {
            try
            {
                // Unpacks the request into five arguments, so any other field on
                // WavelengthDataSingleInteraction is not considered by the check.
                return Control.CheckIfWavelengengthCanBeSet(wavelengthData.Wavelength, wavelengthData.Interaction, wavelengthData.Priorities, wavelengthData.IgnoreSeparation, wavelengthData.SetForBackground);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public bool FinishWavelengthSettingAfterUserActions(FinishSettingWavelengthOptions options)
        {
            try
            {
                // Only RestoreShutter from the options is passed on, and the boolean from Control
                // is returned as is.
                return Control.FinishWavelengthSettingAfterUserActions(options.RestoreShutter);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public List<WavelengthCalculationResult> CheckIfCanSetOutputs(List<WavelengthDataSingleInteraction> wavelengthData)
        {
            try
            {
                // Results are added in input order, one per request, so index i of the result
                // matches index i of the input; an empty list yields an empty list.
                List<WavelengthCalculationResult> results = new List<WavelengthCalculationResult>();
                // A null list throws on enumeration, and if any single check throws, the results
                // gathered so far are discarded and the exception propagates.
                foreach (WavelengthDataSingleInteraction singleWavelengthData in wavelengthData)
                {
                    results.Add(Control.CheckIfWavelengengthCanBeSet(singleWavelengthData.Wavelength, singleWavelengthData.Interaction, singleWavelengthData.Priorities, singleWavelengthData.IgnoreSeparation, singleWavelengthData.SetForBackground));
                }
                return results;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

    }
}
