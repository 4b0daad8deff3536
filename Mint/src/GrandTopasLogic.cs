/*
 * Computes, for a requested output wavelength and interaction code, the motor positions, per-stage
 * wavelengths, messages and signal/idler conversions of a chain of optical devices, and picks
 * which interaction to use. Each public CalculateEverything variant funnels into
 * CalculateEverythingInner, which walks the device stages from the highest index down to 0. At
 * each stage it applies every override level, collects motor, parametric, device-output,
 * separation and neutral candidates into lists keyed by motor index or serial number, and converts
 * the stage's output wavelength into the input wavelength of the stage below.
 * MergeCalculationResultsFromCalculators then concatenates those per-source dictionaries, and
 * MergeCalculationResults folds each key's list by ascending Priority into one value. The
 * interaction-selection methods call the no-separation calculation per candidate and keep only
 * those that succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;

namespace Mint
{
    public static partial class GrandTopasLogic
    {
        /// <summary>
        /// Lists every interaction code that can produce outputWavelength. First every simple code
        /// derivable from the configuration is expanded, then cut down by interactionFilter, and
        /// then each device interaction whose OutputRange holds the wavelength is paired with the
        /// filtered codes it matches. Each pair runs a full calculation without separation devices,
        /// and only successful results are returned. A simple code matched by several interactions
        /// is calculated and added once per match, so the list can hold repeats.
        /// </summary>
        public static IEnumerable<WavelengthCalculationResult> CalculateAvailableInteractions(OpticalDevicesConfiguration configuration, Dictionary<int, List<NamedMotorPosition>> namedPositions, double outputWavelength, string interactionFilter)
        {
            List<WavelengthCalculationResult>          results = new List<WavelengthCalculationResult>();
            // Expands the configured interaction types into every simple code the InteractionSH
            // helpers know, as the universe the filter is applied to.
            List<string>                               allSimpleInteractions = InteractionSH.GenerateAllSimpleInteractions(configuration.AllInteractions.Select(x => x.Type).ToList());
            List<string> matchingSimpleInteractions = InteractionSH.FindMatchingInteractions(interactionFilter, allSimpleInteractions);
            foreach (OpticalDevice opticalDevice in configuration.OpticalDevices)
            {
                foreach (Interaction interaction in opticalDevice.Interactions)
                {
                    // A cheap range check first, so the full stage-by-stage calculation only runs
                    // for interactions that can at least emit the wavelength themselves.
                    if (interaction.OutputRange.IsValueInRange(outputWavelength))
                    {
                        // Narrows the filtered simple codes to those matching this particular
                        // interaction's type, so a code is only tried against an interaction it
                        // belongs to.
                        foreach (string interactionType in InteractionSH.FindMatchingInteractions(interaction.Type, matchingSimpleInteractions))
                        {
                            WavelengthCalculationResult wavelengthCalculationResult = CalculateEverythingNoSeparation(configuration, namedPositions, interactionType ,outputWavelength);
                            // Failed calculations (missing lower-stage interaction, out-of-range
                            // stage wavelength, failed motor position) are dropped silently rather
                            // than reported.
                            if (wavelengthCalculationResult.IsSuccess)
                            {
                                results.Add(wavelengthCalculationResult);
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Chooses one interaction code for a wavelength from those the configuration can reach, or
        /// null when none can. Candidates flagged IsForIndirectUseOnly are removed unless
        /// allowIndirectInteractions is set. With no priority list the first candidate in discovery
        /// order wins. Otherwise each candidate gets its priority from the list, and ties are
        /// broken in favour of currentlyUsedInteraction.
        /// </summary>
        public static string FindBestInteraction(OpticalDevicesConfiguration configuration, Dictionary<int, List<NamedMotorPosition>> namedPositions, double wavelength, string interactionCanBeRegex, bool allowIndirectInteractions, string currentlyUsedInteraction = null, List<InteractionPriority> priorities = null)
        {
            // The filter parses as (!IsForIndirectUseOnly) | allowIndirectInteractions, so when
            // indirect use is allowed every candidate passes.
            var candidateWavelengthCalculations = CalculateAvailableInteractions(configuration, namedPositions, wavelength, interactionCanBeRegex).Where(d=> !d.IsForIndirectUseOnly|allowIndirectInteractions).ToList();
            if (candidateWavelengthCalculations.Count == 0)
            {
                return null;
            }
            // A single candidate is returned without consulting priorities, so a low priority
            // never blocks the only working option.
            if (candidateWavelengthCalculations.Count == 1)
            {
                return candidateWavelengthCalculations.First().Interaction;
            }
            // Without priorities the order comes from CalculateAvailableInteractions: device
            // order, then interaction order, then matched-code order.
            if (priorities == null)
            {
                return candidateWavelengthCalculations.First().Interaction;
            }
            // Rebuilds the candidate list as InteractionPriority entries so both overloads share
            // one tie-breaking routine.
            List<InteractionPriority> simpleInteractionsToUse = new List<InteractionPriority>();
            foreach (var candidateWavelengthCalculation in candidateWavelengthCalculations)
            {
                simpleInteractionsToUse.Add(new InteractionPriority
                                      {
                                          Type = candidateWavelengthCalculation.Interaction,
                                          Priority = priorities.GetPriority(candidateWavelengthCalculation.Interaction)
                                      });
            }
            return FindBestSimpleInteraction(simpleInteractionsToUse, currentlyUsedInteraction);
        }

        /// <summary>
        /// Variant where the caller already names the candidate codes with their priorities. Each
        /// is calculated without separation, and the entries that fail or are indirect-only (when
        /// not allowed) are dropped before ranking. An empty survivor list makes the result null.
        /// </summary>
        public static string FindBestInteraction(OpticalDevicesConfiguration configuration, Dictionary<int, List<NamedMotorPosition>> namedPositions, double wavelength, List<InteractionPriority> simpleInteractionsToUse, bool allowIndirectInteractions, string currentlyUsedInteraction = null)
        {
            // results is built from simpleInteractionsToUse in the same order, so index i in both
            // lists refers to the same candidate in the loop below.
            List<WavelengthCalculationResult> results = simpleInteractionsToUse.Select(x => CalculateEverythingNoSeparation(configuration, namedPositions, x.Type, wavelength)).ToList();
            List<InteractionPriority>    resultsFiltered = new List<InteractionPriority>();
            for (int i = 0; i < simpleInteractionsToUse.Count; i++)
            {
                // Here | binds tighter than &&, so this reads IsSuccess &&
                // ((!IsForIndirectUseOnly) | allowIndirectInteractions); a failed calculation is
                // never kept even when indirect use is allowed.
                if (results[i].IsSuccess && !results[i].IsForIndirectUseOnly|allowIndirectInteractions)
                {
                    resultsFiltered.Add(simpleInteractionsToUse[i]);
                }
            }
            return FindBestSimpleInteraction(resultsFiltered, currentlyUsedInteraction);
        }

        /// <summary>
        /// Returns the Type of the highest-priority entry, or null for an empty list.
        /// </summary>
        private static string FindBestSimpleInteraction(List<InteractionPriority> simpleInteractionsToUse, string currentlyUsedInteraction = null)
        {
            currentlyUsedInteraction = currentlyUsedInteraction ?? "";
            // Ties on Priority go to the entry equal to the current interaction, compared
            // case-insensitively; further ties keep list order because LINQ ordering is stable.
            // Example: A(priority 2), B(2), C(1) with current "b" gives B, and with no current
            // interaction gives A.
            return simpleInteractionsToUse.OrderByDescending(x => x.Priority).ThenByDescending(x => x.Type.ToUpperInvariant() == currentlyUsedInteraction.ToUpperInvariant() ? 1 : 0).ToList().FirstOrDefault()?.Type;
        }

        /// <summary>
        /// Converts a signal wavelength to the idler wavelength using only the first optical
        /// device's first signal and first idler interactions, with no override handling. It
        /// returns null when either interaction is missing, the idler has no input points, the
        /// wavelength is outside the signal range, or the computed idler is outside the idler
        /// range.
        /// </summary>
        [Obsolete]public static double? ConvertSignalWavelengthToIdlerNoInteraction(OpticalDevicesConfiguration configuration, double wavelength)
        {
            // First() throws InvalidOperationException on an empty device list, so the ?. here
            // only guards against a null first element.
            Interaction sig = configuration.OpticalDevices.First()?.Interactions.FirstOrDefault(x => x.IsSignal);
            Interaction idl = configuration.OpticalDevices.First()?.Interactions.FirstOrDefault(x => x.IsIdler);
            if (sig == null || idl == null)
            {
                return null;
            }
            // The idler's first input point supplies the pump wavelength fed to CalculateDiffFreq,
            // so at least one point is required.
            if (idl.InputPoints.Count < 1)
            {
                return null;
            }
            if (!sig.OutputRange.IsValueInRange(wavelength))
            {
                return null;
            }
            // The pump is taken from the idler interaction's first input point and combined with
            // the signal wavelength.
            double result = Interaction.CalculateDiffFreq(idl.InputPoints.First().Input, wavelength);
            if (!idl.OutputRange.IsValueInRange(result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Mirror of the signal-to-idler conversion: it checks the idler range on the way in and
        /// the signal range on the way out, and it takes the pump from the signal interaction's
        /// first input point.
        /// </summary>
        [Obsolete]public static double? ConvertIdlerWavelengthToSignalNoInteraction(OpticalDevicesConfiguration configuration, double wavelength)
        {
            Interaction sig = configuration.OpticalDevices.First()?.Interactions.FirstOrDefault(x => x.IsSignal);
            Interaction idl = configuration.OpticalDevices.First()?.Interactions.FirstOrDefault(x => x.IsIdler);
            if (sig == null || idl == null)
            {
                return null;
            }
            if (sig.InputPoints.Count < 1)
            {
                return null;
            }
            if (!idl.OutputRange.IsValueInRange(wavelength))
            {
                return null;
            }
            double result = Interaction.CalculateDiffFreq(sig.InputPoints.First().Input, wavelength);
            if (!sig.OutputRange.IsValueInRange(result))
            {
                return null;
            }
            return result;
        }

        //signal wavelength, get idler
        public static List<double?> ConvertSignalWavelengthsToIdler(OpticalDevicesConfiguration configuration, string interactionType, List<double> wavelengths)
        {
            // Passes isToSignal = false, so the given wavelengths are treated as signal values.
            return ConvertIdlerSignal(configuration, interactionType, wavelengths, false);
        }

        //idler wavelength, get signal
        public static List<double?> ConvertIdlerWavelengthsToSignal(OpticalDevicesConfiguration configuration, string interactionType, List<double> wavelengths)
        {
            // Passes isToSignal = true, so the given wavelengths are treated as idler values.
            return ConvertIdlerSignal(configuration, interactionType, wavelengths, true);
        }

        /// <summary>
        /// Resolves the source interaction and chooses between the override-aware conversion and
        /// the plain pump-difference conversion. It returns an empty list, not one null per
        /// wavelength, when the interaction code is unknown.
        /// </summary>
        private static List<double?> ConvertIdlerSignal(OpticalDevicesConfiguration configuration, string interactionType, List<double> wavelengths, bool isToSignal)
        {
            // Matches either the full interaction type or just its last override segment, so
            // callers may pass a short code; the first configured match wins.
            Interaction sourceinteraction = configuration.AllInteractions.FirstOrDefault(x => InteractionSH.GetLastOverride(x.Type) == interactionType || x.Type == interactionType);
            if (sourceinteraction == null)
            {
                return new List<double?>();
            }
            // An override is needed when the source is itself an override, or when the same device
            // has an override child of the source whose last segment carries the target tag (Sig
            // when converting to signal, Idl otherwise).
            bool needsSpecificOverride = false;
            if (sourceinteraction.OverrideLevel > 0)
                needsSpecificOverride = true;
            // A child is recognised by shrinking its type one override level and comparing it with
            // the source type; only interactions with OverrideLevel > 0 can be children.
            if(sourceinteraction.ParentOpticalDevice.Interactions.Any(x =>
                {
                    if (x.OverrideLevel > 0)
                    {
                        if (InteractionSH.GetLastOverride(x.Type).Contains(isToSignal ? InteractionSH.Sig : InteractionSH.Idl))
                        {
                            return InteractionSH.ShrinkForSpecificOverride(x.Type, x.OverrideLevel - 1) == sourceinteraction.Type;
                        }
                    }
                    return false;
                }))
                needsSpecificOverride = true;
            if (needsSpecificOverride)
            {
                return ConvertoSigIdlWithInteractionOverride(configuration, wavelengths, isToSignal, sourceinteraction);
            }
            return ConvertoSigIdlNoInteractionOverride(configuration, wavelengths, isToSignal, sourceinteraction);
        }

        /// <summary>
        /// Converts using override curves rather than a pump difference. Converting to signal
        /// inverts the source override's InputPoints to reach its parent's wavelength. Converting
        /// to idler runs a child override's InputPoints forward. Each input wavelength yields one
        /// list entry in the same order, and entries outside the target's OutputRange become null.
        /// </summary>
        private static List<double?> ConvertoSigIdlWithInteractionOverride(OpticalDevicesConfiguration configuration, List<double> wavelengths, bool isToSignal, Interaction sourceInteraction)
        {
            if (isToSignal)
            {
                // The parent is the source type shrunk by one override level; the parent's
                // OutputRange is the range the converted values must fall in.
                string  parentInteractionType = InteractionSH.ShrinkForSpecificOverride(sourceInteraction.Type, sourceInteraction.OverrideLevel - 1);
                Interaction parentInteraction = configuration.AllInteractions.FirstOrDefault(x => x.Type == parentInteractionType);
                if (parentInteraction == null || parentInteraction.InputPoints.Count < 1)
                {
                    return new List<double?>();
                }
                // Wavelengths outside the source range are replaced by NaN before the curve
                // lookup, so they cannot be interpolated as if valid; the inverse lookup treats
                // each value as the source's output and returns the matching input.
                return wavelengths.Select(x => (sourceInteraction.OutputRange.IsValueInRange(x) ? x : double.NaN))
                                  .Select(x => CurvePointHelpers.CalculateWavelengthAtSpecificOutput(x, sourceInteraction.InputPoints)).Select<double, double?>(x => parentInteraction.OutputRange.IsValueInRange(x) ? x : null).ToList();
                
            }
            else
            {
                // Collects the overrides in the source's device whose type, shrunk one level,
                // equals the source type, so they are its direct children.
                List<Interaction> childrenInteractions = sourceInteraction.ParentOpticalDevice.Interactions.Where(x => InteractionSH.ShrinkForSpecificOverride(x.Type, x.OverrideLevel - 1) == sourceInteraction.Type).ToList();
                Interaction       selectedChild        = childrenInteractions.FirstOrDefault();
                // With several children, one whose last override segment contains the idler tag is
                // preferred; otherwise the first child found is kept.
                if (childrenInteractions.Count > 1)
                {
                    List<Interaction> filteredList = childrenInteractions.Where(x => InteractionSH.GetLastOverride(x.Type).Contains(InteractionSH.Idl)).ToList();
                    if (filteredList.Count > 0)
                    {
                        selectedChild = filteredList.First();
                    }
                }

                if (selectedChild == null)
                {
                    return new List<double?>();
                }
                // Here the child's InputPoints are used forward: the in-range source wavelength is
                // taken as the curve input and the child's output is read off, then checked
                // against the child's OutputRange.
                return wavelengths.Select(x => (sourceInteraction.OutputRange.IsValueInRange(x) ? x : double.NaN))
                                  .Select(x => CurvePointHelpers.CalculateOutputAtSpecificWavelength(x, selectedChild.InputPoints)).Select<double, double?>(x => selectedChild.OutputRange.IsValueInRange(x) ? x : null).ToList();
            }
        }

        /// <summary>
        /// Converts without overrides by swapping the Sig and Idl tag in the type string to find
        /// the partner interaction. It then applies CalculateDiffFreq with that partner's pump to
        /// each wavelength. It returns an empty list when the partner is missing or has no input
        /// points.
        /// </summary>
        private static List<double?> ConvertoSigIdlNoInteractionOverride(OpticalDevicesConfiguration configuration, List<double> wavelengths, bool isToSignal, Interaction sourceinteraction)
        {
            string currentTagType= isToSignal ? InteractionSH.Idl : InteractionSH.Sig;
            string targetTagType = isToSignal ? InteractionSH.Sig : InteractionSH.Idl;
            
            // string.Replace substitutes every occurrence of the current tag, not only the last
            // segment.
            string targetInteractionType = sourceinteraction.Type.Replace(currentTagType, targetTagType);
            Interaction targetInteraction = configuration.AllInteractions.FirstOrDefault(x => x.Type == targetInteractionType);
            if (targetInteraction == null || targetInteraction.InputPoints.Count < 1)
            {
                return new List<double?>();
            }
            // The pump wavelength is the Input of the partner interaction's first input point,
            // used for every wavelength in the list.
            double pumpWl = targetInteraction.InputPoints.First().Input;
            // Same shape as the override path: out-of-range inputs become NaN, then each value is
            // converted, then anything outside the partner's OutputRange becomes null, keeping one
            // entry per input.
            return wavelengths.Select(x => (sourceinteraction.OutputRange.IsValueInRange(x) ? x : double.NaN))
                              .Select(x => Interaction.CalculateDiffFreq(pumpWl, x)).Select<double, double?>(x => targetInteraction.OutputRange.IsValueInRange(x) ? x : null).ToList();
        }

        /// <summary>
        /// Works out the output range a simple interaction can really reach given what earlier
        /// stages provide. With a same-stage parent, the result is capped by what the parent's
        /// output can drive through this interaction's curve. On a later device without such a
        /// parent, the range comes from mapping the previous device's real range through the curve.
        /// Otherwise it is the interaction's own OutputRange. A missing parent or earlier-stage
        /// entry, or fewer than two curve points, yields EmptyRange.
        /// </summary>
        private static DoubleRange CalculateSimpleInteractionRealRange(IEnumerable<Interaction> interactions, List<BasicInteractionInfo> allEarlierStagesHaveRealRange, string simpleInteractionType, string sameStageParent)
        {
            // The device index decides whether an earlier device exists to limit the range; index
            // 0 has none.
            int deviceIndex = InteractionSH.CalculateDeviceIndex(simpleInteractionType);
            DoubleRange allowedOutputRange = DoubleRange.InfiniteRange; 
            DoubleRange mathchedSimpleInteractionRealRange = null;
            // allowedOutputRange stays infinite unless a same-stage parent exists, so the final
            // intersection leaves the other cases unchanged.
            if (!string.IsNullOrWhiteSpace(sameStageParent))
            {
                BasicInteractionInfo stageinfo = allEarlierStagesHaveRealRange.FirstOrDefault(x => x.Type == sameStageParent);
                if (stageinfo == null)
                {
                    return DoubleRange.EmptyRange;
                }
                allowedOutputRange = CalculateParentAndThisInteractionIntersection(interactions, allEarlierStagesHaveRealRange, simpleInteractionType, stageinfo);
            }
            // Only reached for later devices with no same-stage parent; a same-stage parent on a
            // later device takes the else branch and uses OutputRange capped by the parent-based
            // limit.
            if (deviceIndex > 0 && string.IsNullOrWhiteSpace(sameStageParent))
            {
                // Shrinks the code to the previous device and then to that device's own simple
                // code, which is the key the earlier-stage range list is stored under.
                string earlierInteraction = InteractionSH.ShrinkOrExtendForSpecificDevice(simpleInteractionType, deviceIndex -1);
                string earlierInteractionSimple = InteractionSH.ShrinkOrExtendForSpecificDevice(earlierInteraction, InteractionSH.CalculateDeviceIndex(earlierInteraction));
                BasicInteractionInfo earlierInteractionInfo = allEarlierStagesHaveRealRange.FirstOrDefault(x => x.Type == earlierInteractionSimple);
                if (earlierInteractionInfo == null)
                {
                    return DoubleRange.EmptyRange;
                }
                mathchedSimpleInteractionRealRange = CalculateParentAndThisInteractionIntersection(interactions, allEarlierStagesHaveRealRange, simpleInteractionType, earlierInteractionInfo);
            }
            else
            {
                // First throws if no configured interaction matches the expanded code, so the
                // caller must pass a code that exists.
                Interaction  interaction = interactions.First(x => InteractionSH.DoesExpandedInteractionMatch(x.Type, simpleInteractionType));
                if (interaction.InputPoints.Count < 2)
                {
                    return DoubleRange.EmptyRange;
                }
                mathchedSimpleInteractionRealRange = interaction.OutputRange;
            }
            // Intersects with the same-stage limit; for the other paths the limit is the infinite
            // range, so the range passes through as is.
            return mathchedSimpleInteractionRealRange.FindIntersection(allowedOutputRange);
        }

        /// <summary>
        /// Maps the earlier stage's output range through this interaction's curve to find the
        /// outputs it can actually reach. Example: curve inputs span 800–1000 and the earlier
        /// output range is 900–1100, so the usable input is 900–1000. If the curve gives 1500 at
        /// 900 and 1300 at 1000, the stage range is 1300–1500, then clipped to OutputRange.
        /// </summary>
        private static DoubleRange CalculateParentAndThisInteractionIntersection(IEnumerable<Interaction> interactions, List<BasicInteractionInfo> allEarlierStagesHaveRealRange, string simpleInteractionType, BasicInteractionInfo earlier)
        {
            Interaction interaction = interactions.First(x => InteractionSH.DoesExpandedInteractionMatch(x.Type, simpleInteractionType));
            if (interaction.InputPoints.Count < 2)
            {
                return DoubleRange.EmptyRange;
            }
            // The usable input span is bounded by the lowest and highest curve input, so no value
            // outside the calibrated points is used.
            double  minWavelength = interaction.InputPoints.Min(x => x.Input);
            double  maxWavelength = interaction.InputPoints.Max(x => x.Input);
            DoubleRange possibleUsefulWLRange = earlier.OutputRange.FindIntersection(new DoubleRange(minWavelength, maxWavelength));
            if (possibleUsefulWLRange.IsEmpty)
            {
                return DoubleRange.EmptyRange;
            }
            // Only the two ends are evaluated, so the result assumes the curve output between them
            // stays within the span of those two end values.
            double possibleA = CurvePointHelpers.CalculateOutputAtSpecificWavelength(possibleUsefulWLRange.From, interaction.InputPoints);
            double possibleB = CurvePointHelpers.CalculateOutputAtSpecificWavelength(possibleUsefulWLRange.To, interaction.InputPoints);
            // Min/Max order the ends because the curve may fall as input rises, and DoubleRange
            // takes From before To.
            DoubleRange possibleStageArea =new DoubleRange(Math.Min(possibleA, possibleB),Math.Max(possibleA, possibleB));
            return possibleStageArea.FindIntersection(interaction.OutputRange);
        }

        /// <summary>
        /// Ensures a key has a list so the callers can Add to dictionary[key] without a separate
        /// branch.
        /// </summary>
        private static void InsertEmptyDictEntryIfDoesNotExist<T1,T2>(Dictionary<T1, List<T2>> dictionary, T1 key)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, new List<T2>());
            }
        }

        #region Calculations

        /// <summary>
        /// Turns the separation device's curves into motor position candidates keyed by motor
        /// index. A curve point may give a direct position or name a stored position, which is
        /// looked up in namedMotorPositions by motor index. Lookup failures become error results
        /// instead of positions. Curves with no point for this wavelength add nothing, and a null
        /// device yields an empty dictionary.
        /// </summary>
        private static Dictionary<int,List<MotorPositionCalculationResult>> CalculateSeparationDevices(SeparationDevice separationDevice, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionType, double output)
        {
            Dictionary<int, List<MotorPositionCalculationResult>> response2 = new Dictionary<int, List<MotorPositionCalculationResult>>();
            // The override index of the interaction code is added to the device priority, so a
            // more specific code wins over a less specific one for the same device.
            int overrideIndex = InteractionSH.CalculateOverrideIndex(interactionType);
            if (separationDevice != null)
            {
                foreach (SeparationMotorPositionCurve separationMotorPositionCurve in separationDevice.MotorPositionCurves)
                {
                    // A null point means the curve has nothing for this wavelength and
                    // interaction, so that motor is left to other sources.
                    SeparationCurveMotorPoint calculatedPointFromCurve = separationMotorPositionCurve.CalculatePositionForWavelength(output, interactionType);
                    if (calculatedPointFromCurve != null)
                    {
                        double position = double.NaN;
                        string err = string.Empty;
                        // Named positions resolve through the shared namedMotorPositions table:
                        // first the motor index, then the exact name; either miss sets an error
                        // message and leaves position as NaN.
                        if (calculatedPointFromCurve.UseNamedPositionToResolveValue)
                        {
                            if (namedMotorPositions.TryGetValue(separationMotorPositionCurve.Index, out List<NamedMotorPosition> availableNames))
                            {
                                 NamedMotorPosition namedMotorPosition= availableNames.FirstOrDefault(x => x.Name == calculatedPointFromCurve.NamedPosition);
                                if (namedMotorPosition == null)
                                {
                                    err = "Motor " + separationMotorPositionCurve.Index + " does not have named position: " + calculatedPointFromCurve.NamedPosition + ".";
                                }
                                else
                                {
                                    position = namedMotorPosition.Position;
                                }
                            }
                            else
                            {
                                err = "Invalid motor index: " + separationMotorPositionCurve.Index + ".";
                            }

                        }
                        else
                        {
                            position = calculatedPointFromCurve.Output;
                        }

                        // An entry is added either when a real position exists or when an error
                        // must be reported, so a failed named lookup still reaches the merge.
                        if (double.IsNaN(position)==false || string.IsNullOrWhiteSpace(err) == false)
                        {
                            InsertEmptyDictEntryIfDoesNotExist(response2, separationMotorPositionCurve.Index);
                            response2[separationMotorPositionCurve.Index].RemoveAll(p=>p.Priority == separationDevice.Index);  //cleanup in case of overriding self with different levels of specific
                            MotorPositionCalculationResult result;
                            if (!string.IsNullOrWhiteSpace(err))
                            {
                                result = new MotorPositionCalculationResult(err);
                            }
                            else
                            {
                                // Separation results always overwrite, with priority device index
                                // × 100 + override index. Example: separation device 1 with
                                // override index 2 gets 102, above any optical-device curve on
                                // device 0.
                                result = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.SeparationLogic, position, true)
                                         {
                                             ConflictOption = PositionConflictOption.Overwrite,
                                             Priority = separationDevice.Index * 100 + overrideIndex
                                         };
                            }
                            
                            response2[separationMotorPositionCurve.Index].Add(result);
                        }
                    }
                }
            }
            return response2;
        }

        /// <summary>
        /// Gathers the messages of a separation device's messengers for this wavelength and
        /// interaction, at most one per messenger index within the device. A null device yields an
        /// empty list.
        /// </summary>
        private static List<MessageData> CalculateSeparationMessages(SeparationDevice separationDevice, string interactionType, double output)
        {
            List<MessageData> response = new List<MessageData>();
            if (separationDevice != null)
            {
                foreach (SeparationMessenger separationMessenger in separationDevice.Messengers)
                {
                    // Skips any messenger whose index already produced a message, so the first
                    // matching messenger per index wins inside this device.
                    if (!response.Any(x=>x.MessengerIndex==separationMessenger.Index))
                    {
                        // A null point means this messenger has no message for the wavelength and
                        // interaction.
                        SeparationCurveMessagePoint calculatedPointFromCurve = separationMessenger.CalculatePositionForWavelength(output, interactionType);        
                        if (calculatedPointFromCurve != null)
                        {
                            response.Add(new MessageData(separationDevice.Index, separationMessenger.Index, calculatedPointFromCurve.Text, calculatedPointFromCurve.Image, calculatedPointFromCurve.IsCritical));
                        }
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Evaluates each motor curve of one interaction at the stage output and returns the
        /// candidates keyed by motor index. Curves whose Range excludes the wavelength are skipped,
        /// so that motor is left to other candidates.
        /// </summary>
        private static Dictionary<int, List<MotorPositionCalculationResult>> CalculateOpticalDevicesMotorPositions(Interaction interaction, double output)
        {
            // Priority is device index × 100 + override level; example: device 1 at override level
            // 2 gives 102, so deeper overrides of a device outrank shallower ones and any later
            // device outranks earlier ones while override levels stay below 100.
            int overrideIndex = interaction.OverrideLevel;
            Dictionary<int, List<MotorPositionCalculationResult>> dictionary = new Dictionary<int, List<MotorPositionCalculationResult>>();
            foreach (MotorPositionCurve positionCurve in interaction.MotorPositionCurves)
            {
                if (positionCurve.Range.IsValueInRange(output))
                {
                    // Interpolates the curve at the wavelength and then adds the curve's fixed
                    // offset.
                    double position = CurvePointHelpers.CalculateOutputAtSpecificWavelength(output, positionCurve.Points) + positionCurve.Offset;
                    MotorPositionCalculationResult result = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.Curve, position, false)
                                                            {
                                                                ConflictOption = positionCurve.ConflictOption,
                                                                Priority = interaction.ParentOpticalDevice.Index * 100 + overrideIndex
                                                            };
                    InsertEmptyDictEntryIfDoesNotExist(dictionary, positionCurve.MotorIndex);   
                    dictionary[positionCurve.MotorIndex].Add(result);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Computes the wavelengths other optical devices must produce, keyed by their serial
        /// number, for this interaction and output. Unlike motor curves, these curves have no range
        /// check, so every curve yields a value.
        /// </summary>
        private static Dictionary<string, List<DeviceOpticalOutputCalculationResult>> CalculateOpticalDevicesOtherOpticalDevicesOutputs(Interaction interaction, double output)
        {
            int overrideIndex = interaction.OverrideLevel;
            Dictionary<string, List<DeviceOpticalOutputCalculationResult>> dictionary = new Dictionary<string, List<DeviceOpticalOutputCalculationResult>>();
            foreach (DeviceOutputCurve positionCurve in interaction.OtherDevicesOutputCurves)
            {
                // The interpolated value plus offset is the wavelength the target device should
                // output, stored with the interaction it should use.
                double signalWl = CurvePointHelpers.CalculateOutputAtSpecificWavelength(output, positionCurve.Points) + positionCurve.Offset;
                DeviceOpticalOutputCalculationResult result = new DeviceOpticalOutputCalculationResult(positionCurve.TargetDeviceInteractionToUse, signalWl)
                                                              {
                                                                  ConflictOption = positionCurve.ConflictOption,
                                                                  Priority = interaction.ParentOpticalDevice.Index * 100 + overrideIndex
                                                              };
                InsertEmptyDictEntryIfDoesNotExist(dictionary,positionCurve.TargetDeviceSerialNumber);   
                dictionary[positionCurve.TargetDeviceSerialNumber].Add(result);
            }
            return dictionary;
        }

        /// <summary>
        /// Produces positions for parametric motors, whose value is derived from another motor's
        /// curve. The target motor's regular curve is evaluated at the wavelength, and the result
        /// is passed through the SuperUnitsCalculator expression. The result is stored under the
        /// parametric curve's own MotorIndex, not the target's.
        /// </summary>
        private static Dictionary<int, List<MotorPositionCalculationResult>> CalculateOpticalDevicesParametricMotorPositions(Interaction interaction, double output)
        {
            int overrideIndex = interaction.OverrideLevel;
            Dictionary<int, List<MotorPositionCalculationResult>> dictionary = new Dictionary<int, List<MotorPositionCalculationResult>>();
            foreach (var parametricMotorPositionCurve in interaction.ParametricMotorPositionCurves)
            {
                string    err      = string.Empty;
                double    position = double.NaN;
                // The source value comes from this interaction's own curve for TargetMotorIndex; a
                // missing curve becomes an error result rather than an exception.
                MotorPositionCurve motorPositionCurve = interaction.MotorPositionCurves.FirstOrDefault(d => d.MotorIndex == parametricMotorPositionCurve.TargetMotorIndex);
                if (motorPositionCurve == null)
                {
                    err = "Motor position curve for motor with index " + parametricMotorPositionCurve.TargetMotorIndex + " does not exist in interaction " + interaction.Type + ".";
                }
                else
                { 
                    // Out of the target curve's range the parametric motor gets no entry at all,
                    // matching how plain motor curves are skipped.
                    if (!motorPositionCurve.Range.IsValueInRange(output))
                    {
                        continue;
                    }
                    double curveResult = CurvePointHelpers.CalculateOutputAtSpecificWavelength(output, motorPositionCurve.Points) + motorPositionCurve.Offset;
                    // The expression's error flag is read after the calculation, so a bad
                    // expression turns into an error result even when a number was returned.
                    position          = parametricMotorPositionCurve.SuperUnitsCalculator.CalculatePositionInSuperUnits(curveResult);  
                    if (parametricMotorPositionCurve.SuperUnitsCalculator.ExpressionHasError)
                    {
                        err = "Invalid parametric curve expression " + parametricMotorPositionCurve.SuperUnitsCalculator.Expression + ".";
                    }
                }
                MotorPositionCalculationResult result;
                if (string.IsNullOrWhiteSpace(err))
                {
                    result = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.Curve, position, false)
                             {
                                 ConflictOption = parametricMotorPositionCurve.ConflictOption,
                                 Priority = interaction.ParentOpticalDevice.Index * 100 + overrideIndex
                             };
                }
                else
                {
                    // Error results overwrite at the interaction's priority, so they replace
                    // lower-priority values for that motor during merging.
                    result = new MotorPositionCalculationResult(err)
                             {
                                 ConflictOption = PositionConflictOption.Overwrite,
                                 Priority = interaction.ParentOpticalDevice.Index * 100 + overrideIndex
                             };
                }
                InsertEmptyDictEntryIfDoesNotExist(dictionary,parametricMotorPositionCurve.MotorIndex);   
                dictionary[parametricMotorPositionCurve.MotorIndex].Add(result);
            }
            return dictionary;
        }

        /// <summary>
        /// Collects fallback positions that devices declare for motors when an interaction is
        /// active, for every device up to maxIndexOfOpticalDevice. Their negative priority places
        /// them below curve and separation results, so those override them. Named positions resolve
        /// through namedMotorPositions like separation points.
        /// </summary>
        private static Dictionary<int, List<MotorPositionCalculationResult>> CalculateNeautralPositions(IEnumerable<OpticalDevice> opticalDevices, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, int maxIndexOfOpticalDevice, string interaction)
        {    
            Dictionary<int, List<MotorPositionCalculationResult>> response = new Dictionary<int, List<MotorPositionCalculationResult>>();
            var err = string.Empty;
            // Only devices up to the top stage used by the interaction contribute neutral
            // positions.
            foreach (OpticalDevice opticalDevice in opticalDevices.Where(x => x.Index <= maxIndexOfOpticalDevice))
            {
                // The interaction is shrunk or extended to this device's level and upper-cased
                // before matching against the neutral position's interaction type.
                string interactionType = InteractionSH.ShrinkOrExtendForSpecificDevice(interaction, opticalDevice.Index).ToUpper();
                foreach (NeutralPosition neutralPosition in opticalDevice.NeutralPositions)
                {
                    double value = 0;
                    bool   positionIsNameBased = false;
                    if (neutralPosition.DoesInteractionMatch(interactionType))
                    {
                        // A neutral position bound to a specific interaction gets one extra
                        // priority point, so it beats a blank or "*" entry for the same motor on
                        // the same device.
                        int  numberOfSeparators = string.IsNullOrWhiteSpace(neutralPosition.InteractionType) || neutralPosition.InteractionType == InteractionSH.Star ? 0 : 1;
                        if (neutralPosition.UseNamedPositionToResolveValue)
                        {
                            positionIsNameBased = true;
                            if (namedMotorPositions.TryGetValue(neutralPosition.MotorIndex, out List<NamedMotorPosition> availableNames))
                            {
                                NamedMotorPosition namedMotorPosition= availableNames.FirstOrDefault(x => x.Name == neutralPosition.NamedPosition);
                                if (namedMotorPosition == null)
                                {
                                    err = "Motor " + neutralPosition.MotorIndex + " does not have named position: " + neutralPosition.NamedPosition + ".";
                                }
                                else
                                {
                                    value = namedMotorPosition.Position;
                                }
                            }
                            else
                            {
                                err = "Invalid motor index: " + neutralPosition.MotorIndex + ".";
                            }
                        }
                        else
                        {
                            value = neutralPosition.Position;
                        }
                        MotorPositionCalculationResult result;
                        // Priority is device index × 10 − 1000 + specificity. Example: device 2,
                        // specific entry gives 20 − 1000 + 1 = −979. This stays negative for
                        // device indices below 100, so it sorts before every curve or separation
                        // entry of a non-negative device index.
                        if (!string.IsNullOrWhiteSpace(err))
                        {
                            result = new MotorPositionCalculationResult(err)
                                     {
                                         ConflictOption = PositionConflictOption.Overwrite,
                                         Priority =  opticalDevice.Index * 10 -1000 + numberOfSeparators
                                     };
                        }
                        else
                        {
                            // The positionIsNameBased flag records whether the value came from a
                            // named position.
                            result = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.NeutralPosition, value, positionIsNameBased)
                                     {
                                         ConflictOption = PositionConflictOption.Overwrite,
                                         Priority =  opticalDevice.Index * 10 -1000 + numberOfSeparators
                                     };
                        }

                        InsertEmptyDictEntryIfDoesNotExist(response, neutralPosition.MotorIndex);
                        response[neutralPosition.MotorIndex].Add(result);
                    }
                }
            }
            return response;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Concatenates several key-to-list dictionaries into one, preserving the order of
        /// calculators and of entries within each list. A key seen for the first time stores the
        /// source list itself, so later AddRange calls for that key also append into that source
        /// list.
        /// </summary>
        private static Dictionary<T1, List<T2>> MergeCalculationResultsFromCalculators<T1,T2>(params Dictionary<T1,List<T2>>[] calculationsToMerge)
        {
            Dictionary<T1, List<T2>> dictionary = new Dictionary<T1, List<T2>>();
            foreach (Dictionary<T1, List<T2>> dictionary2 in calculationsToMerge)
            {
                foreach (KeyValuePair<T1, List<T2>> keyPositionResult in dictionary2)
                {
                    if (dictionary.ContainsKey(keyPositionResult.Key))
                    {
                        dictionary[keyPositionResult.Key].AddRange(keyPositionResult.Value);
                    }
                    else
                    {
                        dictionary[keyPositionResult.Key] = keyPositionResult.Value;
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Folds each key's candidate list into one result. Candidates are applied in ascending
        /// Priority: Overwrite replaces the running value and Additive adds to it. The
        /// highest-priority candidate object is kept and its Position is set to the folded value.
        /// Example: Overwrite 5.0 at priority 100 then Additive 0.3 at 101 gives 5.3, stored on the
        /// priority-101 object.
        /// </summary>
        private static Dictionary<T1, T2> MergeCalculationResults<T1, T2>(Dictionary<T1, List<T2>> calculationsToMerge) where T2 : CalibrationCurvePointCalculationResult
        {
            Dictionary<T1, T2> dictionary = new Dictionary<T1, T2>();
            foreach (KeyValuePair<T1, List<T2>> keyPositionResult in calculationsToMerge)
            {
                T1 key = keyPositionResult.Key;
                double num = 0.0;
                // The running value starts at 0, so a list of only Additive entries sums from
                // zero; candidates with equal priority keep their list order.
                foreach (var calibrationCurvePointCalculationResult in keyPositionResult.Value.OrderBy(o => o.Priority))
                {
                    switch (calibrationCurvePointCalculationResult.ConflictOption)
                    {
                    case PositionConflictOption.Overwrite:
                        num = calibrationCurvePointCalculationResult.Position;
                        break;
                    case PositionConflictOption.Additive:
                        num += calibrationCurvePointCalculationResult.Position;
                        break;
                    }
                }
                // Only the top-priority object survives, so its flags (including any failure) are
                // what later checks see.
                var calibrationCurvePointCalculationResult2 = keyPositionResult.Value.OrderBy(o => o.Priority).LastOrDefault();
                if (calibrationCurvePointCalculationResult2 != null)
                {
                    dictionary[key] = calibrationCurvePointCalculationResult2;
                    // The surviving object is mutated in place, so the same instance held in the
                    // source lists also carries the folded Position.
                    dictionary[key].Position = num;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Returns null when the interaction exists and covers the output; otherwise it returns a
        /// result already marked failed. Callers treat a non-null return as the reason to stop.
        /// </summary>
        private static WavelengthCalculationResult CheckIfCantSetWavelength(Interaction interaction, string interactionType, double output)
        {
            WavelengthCalculationResult result = new WavelengthCalculationResult() { Output = output };
            if (interaction == null)
            {
                result.SetFailed("Interaction " + interactionType + " does not exist in optical device.", false);
                return result;
            }
            if (interaction.OutputRange.IsValueInRange(output) == false)
            {
                result.SetFailed("Interaction " + interaction.Type + " can not provide " + output + " nm wavelength.", false);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Runs the full calculation for one interaction code and output wavelength. It walks from
        /// the top device down to device 0, and for each stage it applies the override levels from
        /// most to least specific. Each level adds motor, parametric and device-output candidates
        /// and passes its input wavelength on as the next target. After the walk it adds neutral
        /// positions, merges everything by priority, optionally adjusts for background use, and
        /// fails the result if any merged motor position failed.
        /// </summary>
        private static WavelengthCalculationResult CalculateEverythingInner(OpticalDevicesConfiguration opticalDevicesConfiguration, SeparationDevicesConfiguration separationDevicesConfiguration, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionTypeToUse, double outputWavelength, CalculationOptions options)
        {
            WavelengthCalculationResult result = new WavelengthCalculationResult(){Interaction = interactionTypeToUse, Output = outputWavelength};
            // The device index encoded in the code is the top stage; the loop counts down to 0,
            // and stageOutputWavelength carries each stage's required input to the next lower
            // stage.
            int                        opticalDeviceIndex = InteractionSH.CalculateDeviceIndex(interactionTypeToUse);
            double                     stageOutputWavelength = outputWavelength; 
            List<Interaction>          currentlyUsedInteractions = new List<Interaction>();
            List<Dictionary<int, List<MotorPositionCalculationResult>>>                motorsCalculations = new List<Dictionary<int, List<MotorPositionCalculationResult>>>();
            List<Dictionary<string, List<DeviceOpticalOutputCalculationResult>>>       deviceToDeviceOutputCalculations = new List<Dictionary<string, List<DeviceOpticalOutputCalculationResult>>>();
            for(;opticalDeviceIndex >= 0;opticalDeviceIndex--)
            {
                // The code is reduced to the portion that applies to this device and upper-cased,
                // so lookups are case-insensitive relative to the input code.
                string interactionType= InteractionSH.ShrinkOrExtendForSpecificDevice(interactionTypeToUse, opticalDeviceIndex).ToUpper();
                // A NON stage produces nothing itself: it is rejected at the top stage, and lower
                // down it passes the current wavelength through unchanged with no motors or
                // conversion.
                if (InteractionSH.SplitFullInteraction(interactionType).First()==InteractionSH.Non)
                {
                    if (opticalDeviceIndex == InteractionSH.CalculateDeviceIndex(interactionTypeToUse))
                    {
                        return new WavelengthCalculationResult("NON is invalid interaction for OPA stage.", false);
                    }
                    result.OpticalDeviceOutputs[opticalDeviceIndex] = stageOutputWavelength;
                    continue;
                }
                // The stage interaction is looked up with the current stage wavelength, so only
                // interactions whose OutputRange covers it are found.
                Interaction interactionFortheStage =FindStageInteraction(interactionType, opticalDevicesConfiguration, stageOutputWavelength);
                WavelengthCalculationResult err = CheckIfCantSetWavelength(interactionFortheStage, interactionType, stageOutputWavelength);
                if (err != null)
                {
                    return err;
                }
                
                // Most specific override first (highest override index), so realOverrideCalcLevel
                // 0 is always the deepest override of the stage.
                var ordered = InteractionSH.SplitOneStageToOverrides(interactionFortheStage.Type).OrderByDescending(x => InteractionSH.CalculateOverrideIndex(x));
                int realOverrideCalcLevel = 0;
                foreach (var inorderOverride in ordered)
                {
                    Interaction currentInteraction =FindStageInteraction(inorderOverride, opticalDevicesConfiguration, stageOutputWavelength);
                    WavelengthCalculationResult subInterActionInCheckResult= CheckIfCantSetWavelength(currentInteraction, inorderOverride, stageOutputWavelength);
                    if (subInterActionInCheckResult != null)
                    {
                        return subInterActionInCheckResult;
                    }
                    
                    // Only the top stage records used interactions, ActualInteraction and the
                    // indirect flag; lower stages just supply their wavelength and motors.
                    if (opticalDeviceIndex == InteractionSH.CalculateDeviceIndex(interactionTypeToUse))
                    {
                        currentlyUsedInteractions.Add(currentInteraction);
                        if (realOverrideCalcLevel == 0)
                        {
                            result.ActualInteraction = currentInteraction.Type;
                            result.IsForIndirectUseOnly = currentInteraction.IsForIndirectUseOnly;
                        }
                    }

                    // Signal and idler wavelengths are worked out at device 0 for every override
                    // level, with the wavelength that level receives.
                    if (opticalDeviceIndex == 0)
                    {
                        CalculateSignalAndIdlerWavelengths(result, stageOutputWavelength, currentInteraction);
                    }

                    // Each override level adds its own candidates; their priorities, based on
                    // override level, decide which level wins per motor during merging.
                    motorsCalculations.Add(CalculateOpticalDevicesMotorPositions(currentInteraction,stageOutputWavelength));
                    motorsCalculations.Add(CalculateOpticalDevicesParametricMotorPositions(currentInteraction, stageOutputWavelength));
                    deviceToDeviceOutputCalculations.Add(CalculateOpticalDevicesOtherOpticalDevicesOutputs(currentInteraction, stageOutputWavelength));
                    // Separation devices and messages are evaluated once per stage, with the most
                    // specific interaction type and the stage's requested output.
                    if (realOverrideCalcLevel == 0)
                    {
                        SeparationDevice separationDevice = separationDevicesConfiguration.SeparationDevices.FirstOrDefault(s => s.Index == opticalDeviceIndex);
                        motorsCalculations.Add(CalculateSeparationDevices(separationDevice, namedMotorPositions, currentInteraction.Type, stageOutputWavelength));
                        result.Messages.AddRange(CalculateSeparationMessages(separationDevice, currentInteraction.Type, stageOutputWavelength));
                    }

                    // The stage output recorded is the wavelength requested of the stage, not one
                    // converted by an override level.
                    if (realOverrideCalcLevel == 0)
                    {
                        result.OpticalDeviceOutputs[opticalDeviceIndex] = stageOutputWavelength;
                    }

                    // Inverts this level's input curve to get the wavelength it needs, so the
                    // next, less specific level and then the next lower device work from the
                    // converted value.
                    stageOutputWavelength = CurvePointHelpers.CalculateWavelengthAtSpecificOutput(stageOutputWavelength, currentInteraction.InputPoints);
                    realOverrideCalcLevel++;
                }
            }

            // Neutral positions come last, but order does not matter here because
            // MergeCalculationResults sorts by priority.
            motorsCalculations.Add(CalculateNeautralPositions(opticalDevicesConfiguration.OpticalDevices, namedMotorPositions, InteractionSH.CalculateDeviceIndex(interactionTypeToUse), interactionTypeToUse));
            Dictionary<int, List<MotorPositionCalculationResult>> unifiedMotorPositions = MergeCalculationResultsFromCalculators(motorsCalculations.ToArray());
            Dictionary<string, List<DeviceOpticalOutputCalculationResult>> unifiedDeviceOutputs = MergeCalculationResultsFromCalculators(deviceToDeviceOutputCalculations.ToArray());
            result.MotorPositions = MergeCalculationResults(unifiedMotorPositions);
            result.OtherOpticalDevicesOutputs = MergeCalculationResults(unifiedDeviceOutputs);
            // Background mode reshapes the merged result through
            // ModifyCalculationResultForBackground using the top-stage interactions gathered
            // above.
            if (options.IsBackground)
            {
                ModifyCalculationResultForBackground(outputWavelength, result, currentlyUsedInteractions);
            }
            // Any merged motor position that failed turns the whole result into a failure listing
            // every such error message, one per line.
            List<KeyValuePair<int, MotorPositionCalculationResult>> problems = result.MotorPositions.Where(x => x.Value.HasFailed).ToList();
            if (problems.Any())
            {
                string problemText = string.Join(Environment.NewLine, problems.Select(x => x.Value.ErrorMessage));
                result.SetFailed(problemText, true);
            }
            // Keeps one message per messenger index, taking the one from the highest separation
            // device index. Example: messenger 3 reported by devices 0 and 1 keeps device 1's
            // message.
            result.Messages = result.Messages.GroupBy(x => x.MessengerIndex).Select(x=>x.OrderByDescending(y => y.SeparationDeviceIndex).First()).ToList();
            // After the walk this holds the input wavelength of the last conversion at device 0,
            // reported as the pump wavelength.
            result.PumpWavelength = stageOutputWavelength;

            return result;
        }

        /// <summary>
        /// Finds the first configured interaction matching a shrunk code whose OutputRange covers
        /// stageOutput. The code is expanded against every configured type, each expanded type is
        /// looked up in the device its code names, and matches are gathered in expansion order.
        /// </summary>
        private static Interaction FindStageInteraction(string interactionTypeShrinked, OpticalDevicesConfiguration opticalDevicesConfiguration, double stageOutput)
        {
            // Expansion uses all interaction types in the configuration, so the shrunk code may
            // match types of several devices and override levels.
            List<string> interactionTypesExpanded = InteractionSH.FindMatchingInteractions(interactionTypeShrinked, opticalDevicesConfiguration.AllInteractions.Select(x => x.Type).ToList());
            List <Interaction> matchngInteractions = new List<Interaction>();
            foreach (var simpleExpandedInteraction in interactionTypesExpanded)
            {
                int  index = InteractionSH.CalculateDeviceIndex(simpleExpandedInteraction);
                // Configured types are upper-cased for the comparison, matching the upper-cased
                // codes built by the caller.
                var allInteractions = opticalDevicesConfiguration.OpticalDevices.FirstOrDefault(o => o.Index == index)?.Interactions.Where(y => interactionTypesExpanded.Contains(y.Type.ToUpper())).Where(x => x.OutputRange.IsValueInRange(stageOutput));
                matchngInteractions.AddRange(allInteractions);
            }
            // Several expanded types in one device can add the same interaction more than once;
            // only the first match is returned, so expansion order decides.
            return matchngInteractions.FirstOrDefault();
        }

        #endregion

        /// <summary>
        /// Carries the flags that switch CalculateEverythingInner between its modes; currently only
        /// background adjustment.
        /// </summary>
        private class CalculationOptions
        {
            public bool IsBackground { get; set; }
        }

        /// <summary>
        /// Full calculation that ignores separation devices by passing a newly constructed
        /// SeparationDevicesConfiguration instead of the caller's; used when ranking interactions.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverythingNoSeparation(OpticalDevicesConfiguration opticalDevicesConfiguration, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionTypeToUse, double outputWavelength)
        {
            return CalculateEverythingInner(opticalDevicesConfiguration, new SeparationDevicesConfiguration(), namedMotorPositions, interactionTypeToUse, outputWavelength, new CalculationOptions());
        }

        /// <summary>
        /// Background calculation that keeps the caller's separation devices.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverythingForBackground(OpticalDevicesConfiguration opticalDevicesConfiguration, SeparationDevicesConfiguration separationDevicesConfiguration, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionTypeToUse, double outputWavelength)
        {
            return CalculateEverythingInner(opticalDevicesConfiguration, separationDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength, new CalculationOptions(){IsBackground = true});
        }

        /// <summary>
        /// Background calculation that ignores separation devices, combining the two previous
        /// variants.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverythingForBackgroundNoSeparation(OpticalDevicesConfiguration opticalDevicesConfiguration,Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionTypeToUse, double outputWavelength)
        {
            return CalculateEverythingInner(opticalDevicesConfiguration, new SeparationDevicesConfiguration(), namedMotorPositions,interactionTypeToUse, outputWavelength, new CalculationOptions(){IsBackground = true});
        }

        /// <summary>
        /// Standard calculation with separation devices and no background adjustment.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverything(OpticalDevicesConfiguration opticalDevicesConfiguration, SeparationDevicesConfiguration separationDevicesConfiguration, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions,string interactionTypeToUse, double outputWavelength)
        {
            return CalculateEverythingInner(opticalDevicesConfiguration, separationDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength, new CalculationOptions());
        }

        /// <summary>
        /// Dispatches the two flags to the matching variant; each of the four bool combinations is
        /// handled by one of the branches below.
        /// </summary>
        public static WavelengthCalculationResult CalculateEverything(OpticalDevicesConfiguration opticalDevicesConfiguration, SeparationDevicesConfiguration separationDevicesConfiguration, Dictionary<int, List<NamedMotorPosition>> namedMotorPositions, string interactionTypeToUse, double outputWavelength, bool ignoreSeparation, bool forBackground)
        {

            // & and && behave the same on bool operands here; the only difference is that &
            // evaluates both sides.
            if (ignoreSeparation & forBackground)
            {
                return CalculateEverythingForBackgroundNoSeparation(opticalDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength);
            }
            if (ignoreSeparation && !forBackground)
            {
                return CalculateEverythingNoSeparation(opticalDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength);
            }
            if (!ignoreSeparation & forBackground)
            {
                return CalculateEverythingForBackground(opticalDevicesConfiguration, separationDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength);
            }
            if (!ignoreSeparation && !forBackground)
            {
                return CalculateEverything(opticalDevicesConfiguration, separationDevicesConfiguration, namedMotorPositions, interactionTypeToUse, outputWavelength);
            }

            throw new NotImplementedException("two bools have four options, yet I can't handle them all");
        }
    }
}
