using System.Collections.Generic;
using System.Linq;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Services;

namespace Mint
{
    public static partial class GrandTopasLogic
    {
        /// <summary>
        /// Every simple interaction that the configured ones expand to, with the output range it
        /// can really reach through the stages below it. Unreachable ones are left out.
        /// </summary>
        public static List<BasicInteractionInfo> CalculateAllExpandedInteractions(IEnumerable<Interaction> interactions)
        {
            var all = interactions.ToList();
            var result = new List<BasicInteractionInfo>();
            var expanded = InteractionSH.GenerateAllSimpleInteractions(all.Select(x => x.Type).ToList())
                .Distinct()
                .Select(simple => new { Simple = simple, Source = all.FirstOrDefault(x => x.Type == simple) ?? all.FirstOrDefault(x => InteractionSH.DoesExpandedInteractionMatch(x.Type, simple)) })
                .Where(x => x.Source != null)
                // Within a device, base interactions come before their overrides, which are
                // limited by what the base reaches.
                .OrderBy(x => InteractionSH.CalculateDeviceIndex(x.Simple))
                .ThenBy(x => x.Source.OverrideLevel);
            foreach (var item in expanded)
            {
                string sameStageParent = null;
                if (item.Source.OverrideLevel > 0)
                {
                    var parentStage = InteractionSH.SplitFullInteraction(InteractionSH.ShrinkForSpecificOverride(item.Source.Type, item.Source.OverrideLevel - 1)).First();
                    var stages = InteractionSH.SplitFullInteraction(item.Simple);
                    stages[0] = InteractionSH.GetLastOverride(parentStage);
                    sameStageParent = InteractionSH.JointInteractions(stages);
                }
                DoubleRange range = CalculateSimpleInteractionRealRange(all, result, item.Simple, sameStageParent);
                if (range.IsEmpty)
                {
                    continue;
                }
                result.Add(new BasicInteractionInfo
                {
                    Type = item.Simple,
                    BaseType = item.Source.Type,
                    Description = item.Source.Description,
                    IsForIndirectUseOnly = item.Source.IsForIndirectUseOnly,
                    OutputRange = range,
                    CanMeasureBackground = item.Source.BackgroundOffset != 0,
                });
            }
            return result;
        }

        /// <summary>
        /// Device 0 stage: its output is the signal or the idler, the other one follows from the
        /// pump (the stage's input) by difference frequency.
        /// </summary>
        private static void CalculateSignalAndIdlerWavelengths(WavelengthCalculationResult result, double wavelength, Interaction interaction)
        {
            if (!interaction.IsSignal && !interaction.IsIdler)
            {
                return;
            }
            double pump = CurvePointHelpers.CalculateWavelengthAtSpecificOutput(wavelength, interaction.InputPoints);
            double other = Interaction.CalculateDiffFreq(pump, wavelength);
            result.SignalWavelength = interaction.IsSignal ? wavelength : other;
            result.IdlerWavelength = interaction.IsSignal ? other : wavelength;
        }

        /// <summary>
        /// For a background measurement the background motor of each interaction of the top stage
        /// is moved away by its BackgroundOffset.
        /// </summary>
        private static void ModifyCalculationResultForBackground(double wavelength, WavelengthCalculationResult result, List<Interaction> usedInteractions)
        {
            result.IsForBackgroundMeasurement = true;
            foreach (var interaction in usedInteractions.Where(x => x.BackgroundOffset != 0))
            {
                if (result.MotorPositions.TryGetValue(interaction.BackgroundMotor, out var position) && !position.HasFailed)
                {
                    position.Position += interaction.BackgroundOffset;
                }
            }
        }
    }
}
