/*
 * Validates an optical device configuration against a list of motors and collects every problem as
 * a SanityCheckItem instead of stopping at the first one. CheckSanity checks device indices,
 * expands all interactions once and passes that list down through CheckDevice, CheckInteraction
 * and the motor and output-curve checks. Each level returns its own list, and the caller adds its
 * own title or type with AddPathItem so that each item carries a logical path. Items are critical
 * by default; coverage gaps, small wavelength steps and bad characters are reported as
 * non-critical. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mint.OpticalSystem;
using Mint.Services;

using MoreLinq;

using Utils;

// ReSharper disable once CheckNamespace
namespace Mint.Configuration
{
	public partial class OpticalConfigurationChecker
	{
		/// <summary>
		/// Returns an empty list when there are no devices. The expanded interaction list is
		/// computed here once and reused by every device and interaction check.
		/// </summary>
		public List<SanityCheckItem> CheckSanity(OpticalDevicesConfiguration conf, List<MotorData> motors)
		{
			var ret = new List<SanityCheckItem>();

			// Groups devices by Index and reports each repeated index once. For example, indices
			// 0, 1, 1, 1 give a single item for index 1. The path of that item is the index text,
			// not a device title.
			foreach (var duplicateIndex in
				from x in conf.OpticalDevices
				group x by x.Index into x
				where x.Count() > 1
				select x.Key)
				ret.Add(new SanityCheckItem("Multiple optical devices with the same index " + duplicateIndex + ".",
					duplicateIndex.ToString(), true));

			// This list covers interactions from all devices. CheckInteraction searches it for
			// matches on the device one level up and for override bases.
			var allSimpleInteractions = GrandTopasLogic.CalculateAllExpandedInteractions(conf.AllInteractions);

			foreach (var item in conf.OpticalDevices)
			{
				// Device-level items already carry the device title through CreateItem, so no path
				// is added here.
				var itemRet = CheckDevice(item, motors, allSimpleInteractions);
				ret.AddRange(itemRet);
			}


			return ret;
		}


		/// <summary>
		/// Puts one item on each line, joining the item's LogicalPath segments with "=&gt;" in the
		/// order they are stored, then appending ": " and the description.
		/// </summary>
		public string FormatToString(List<SanityCheckItem> items)
		{
			return string.Join(Environment.NewLine,
				from x in items
				select string.Join("=>", x.LogicalPath) + ": " + x.Description);
		}


		/// <summary>
		/// Checks neutral positions first, then interaction name clashes, and then delegates to
		/// CheckInteraction, tagging each result with the device title.
		/// </summary>
		private List<SanityCheckItem> CheckDevice(OpticalDevice device, List<MotorData> motors,
			List<BasicInteractionInfo> allSimpleInteractions)
		{
			var ret = new List<SanityCheckItem>();

			foreach (var neutralPosition in device.NeutralPositions)
			{
				// Every stage of the neutral position's interaction type must have no leading or
				// trailing whitespace; each bad stage adds its own item.
				foreach (var part in InteractionSH.SplitFullInteraction(neutralPosition.InteractionType))
					if (part.Trim().Length != part.Length)
						ret.Add(CreateItem(
							"Invalid interaction type for neutral position : " + neutralPosition.InteractionType +
							". Stage identifier can't start or end with whitespace.", device));

				// A motor that is missing is reported with the list of valid indices. Otherwise
				// exactly one check runs: the named position when UseNamedPositionToResolveValue
				// is set, or else the numeric range.
				var motorInfo = motors.FirstOrDefault(x => x.Index == neutralPosition.MotorIndex);
				if (motorInfo == null)
					ret.Add(CreateItem(
						"Invalid neutral position motor index " + neutralPosition.MotorIndex +
						". Available motors are: " + string.Join(", ", motors.Select(x => x.Index)) + ".", device));
				else if (neutralPosition.UseNamedPositionToResolveValue)
				{
					// Named positions are matched by exact, case-sensitive name equality.
					var namedPos = motorInfo.NamedPositions.FirstOrDefault(d => d.Name == neutralPosition.NamedPosition);
					if (namedPos == null)
						ret.Add(CreateItem(
							"Invalid neutral position for motor " + motorInfo.Title +
							". This motor does not have named position titled: " + neutralPosition.NamedPosition + ".",
							device));
				}
				else if (neutralPosition.Position < motorInfo.MinimalPositionInUnits ||
				         neutralPosition.Position > motorInfo.MaximalPositionInUnits)
				{
					// Both range ends are inclusive, so a position equal to the minimum or maximum
					// passes.
					ret.Add(CreateItem("Neutral motor position for motor index " + neutralPosition.MotorIndex +
					                   " is out of range of valid motor positions.", device));
				}
			}

			// Only the value returned by GetLastOverride for each interaction type is compared.
			// Two types that map to the same value count as duplicates and are reported once per
			// value.
			foreach (var sameNameInteraction in
				from x in (from interaction in device.Interactions select InteractionSH.GetLastOverride(interaction.Type))
					group x by x into x
					where x.Count() > 1
					select x.Key)
				ret.Add(CreateItem(
					"Multiple interactions have the same name: " + sameNameInteraction + ".",
					device));


			foreach (var interaction in device.Interactions)
			{
				var interactionRet = CheckInteraction(interaction, motors, allSimpleInteractions);
				// Items from the interaction check get the device title added to their path.
				interactionRet.AddPathItem(device.Title);
				ret.AddRange(interactionRet);
			}


			return ret;
		}


		/// <summary>
		/// When the type is blank, every type-based check is skipped, but the input-point,
		/// output-curve and motor checks below still run.
		/// </summary>
		private List<SanityCheckItem> CheckInteraction(Interaction interaction, List<MotorData> motors,
			List<BasicInteractionInfo> allSimpleInteractions)
		{
			var ret = new List<SanityCheckItem>();

			if (string.IsNullOrWhiteSpace(interaction.Type))
				ret.Add(CreateItem("Interaction type can't be empty string.", interaction));
			else
			{
				ret.AddRange(CheckInteractionTypeString(interaction));
				// An interaction on a device above index 0 needs a matching expanded interaction
				// for device Index-1. The expected type is derived from this type with
				// ShrinkOrExtendForSpecificDevice.
				if (interaction.ParentOpticalDevice.Index > 0)
				{
					var expected = InteractionSH.ShrinkOrExtendForSpecificDevice(interaction.Type,
						interaction.ParentOpticalDevice.Index - 1);
					var parentInteractions =
						InteractionSH.FindMatchingInteractions(expected,
							allSimpleInteractions.Select(x => x.Type).ToList());
					if (parentInteractions.Count == 0)
						ret.Add(CreateItem(
							"Interaction can't be used because there are no interactions in optical device one level up that support interaction: " +
							expected + ".", interaction));
				}

				// The background motor must appear in a motor curve only when the device index is
				// above 0, at least one curve exists and BackgroundOffset is nonzero.
				if (interaction.ParentOpticalDevice.Index > 0 && interaction.MotorPositionCurves.Any() &&
				    interaction.BackgroundOffset != 0d &&
				    !interaction.MotorPositionCurves.Any(d => d.MotorIndex == interaction.BackgroundMotor))
					ret.Add(CreateItem(
						"Invalid background motor index. Motor with index " + interaction.BackgroundMotor +
						" is not in motor positions curves.", interaction));

				// An override at level N needs an interaction whose BaseType equals this type
				// shrunk to level N-1. The search covers all expanded interactions.
				if (interaction.OverrideLevel > 0)
				{
					var parent = InteractionSH.ShrinkForSpecificOverride(interaction.Type, interaction.OverrideLevel - 1);
					var parentInteraction = allSimpleInteractions.FirstOrDefault(x => x.BaseType == parent);
					if (parentInteraction == null)
						ret.Add(CreateItem(
							"Interaction can't be used because interaction: " + parent +
							" does not exist in the same optical device.", interaction));
				}

				var overrides = InteractionSH.SplitOneStageToOverrides(interaction.Type);
				// A type with a single override part was already checked for blankness above, so
				// only multi-part types are scanned for empty parts.
				if (overrides.Count != 1)
					foreach (var overrideLevel in overrides)
						if (string.IsNullOrWhiteSpace(overrideLevel))
							ret.Add(CreateItem("Interaction type can't be empty string.", interaction));

				ret.AddRange(CheckMaybeCompressorGDDInteraction(interaction));
				ret.AddRange(CheckMaybeCompressorGDDOffsetInteraction(interaction));
			}

			// These checks run even for a blank type.
			ret.AddRange(CheckInteractionInputPoints(interaction));
			var outputCurvesRet = interaction.OtherDevicesOutputCurves.SelectMany(x => CheckOtherDeviceCurve(x)).ToList();
			// Output-curve items get the interaction type added to their path, because their own
			// path holds only the target device serial number.
			outputCurvesRet.AddPathItem(interaction.Type);
			ret.AddRange(outputCurvesRet);

			ret.AddRange(CheckMotorsInInteraction(interaction, motors));

			return ret;
		}


		/// <summary>
		/// Indices from plain and parametric curves are pooled, so a motor used once in each kind
		/// still counts as repeated. A repeated index with no matching motor is shown as "Motor
		/// index N".
		/// </summary>
		private List<SanityCheckItem> CheckMotorsInInteraction(Interaction interaction, List<MotorData> motors)
		{
			var ret = new List<SanityCheckItem>();
			var motorIndices = interaction.MotorPositionCurves.Select(d => d.MotorIndex).ToList();
			motorIndices.AddRange(interaction.ParametricMotorPositionCurves.Select(d => d.MotorIndex));
			foreach (var repeatedIndex in
				from d in motorIndices
				group d by d into d
				where d.Count() > 1
				select motors.FirstOrDefault(motor => motor.Index == d.First())?.Title ?? ("Motor index " + d.First()))
				ret.Add(CreateItem(
					"Same motor used in multiple curves of the same interaction: " + repeatedIndex + ".",
					interaction));


			foreach (var item in interaction.MotorPositionCurves)
			{
				var motorInfo = motors.FirstOrDefault(x => x.Index == item.MotorIndex);
				if (motorInfo == null)
				{
					ret.Add(CreateItem("Invalid motor index " + item.MotorIndex +
					                   ". Available motors are: " +
					                   string.Join(", ", motors.Select(x => x.Index)) + ".",
						item));
					// This item's path gets the interaction type. The continue skips the range
					// check, because there is no motor data to check against.
					ret.Last().AddPath(interaction.Type);
					continue;
				}

				// The closure captures this curve's motorInfo, so every position in the curve is
				// checked against the same motor.
				var itemRet = CheckMotorPositionCurve(item, pos => MotorRangeChecker(motorInfo, pos));
				itemRet.AddPathItem(interaction.Type);
				ret.AddRange(itemRet);
			}


			foreach (var item in interaction.ParametricMotorPositionCurves)
			{
				var motorInfo = motors.FirstOrDefault(x => x.Index == item.MotorIndex);
				if (motorInfo == null)
				{
					ret.Add(CreateItem("Invalid motor index " + item.MotorIndex +
					                   ". Available motors are: " +
					                   string.Join(", ", motors.Select(x => x.Index)) + ".",
						item));
					ret.Last().AddPath(interaction.Type);
					continue;
				}

				var itemRet = CheckParametricMotorPositionCurve(item, pos => MotorRangeChecker(motorInfo, pos));
				itemRet.AddPathItem(interaction.Type);
				ret.AddRange(itemRet);
			}

			return ret;
		}


		/// <summary>
		/// The type rules are nested: if the NON test fails, the other rules are skipped. If any
		/// part is blank, the index, character, symbol and whitespace rules are skipped. The
		/// device-0 rule runs in both cases unless NON fired.
		/// </summary>
		private List<SanityCheckItem> CheckInteractionTypeString(Interaction interaction)
		{
			var ret = new List<SanityCheckItem>();
			// Only the element that SplitFullInteraction returns first is compared with Non, after
			// upper-casing it.
			if (InteractionSH.SplitFullInteraction(interaction.Type).FirstOrDefault().ToUpperInvariant() ==
			    InteractionSH.Non)
				ret.Add(CreateItem("Interaction type can't end in reserved word NON.",
					interaction));
			else
			{
				if (InteractionSH.SplitFullInteraction(interaction.Type).Any(string.IsNullOrWhiteSpace))
					ret.Add(
						CreateItem(
							"Interaction type contains multiple successive separator characters '-'.", interaction));
				else
				{
					// The device index computed from the type string must equal the parent
					// device's Index.
					if (InteractionSH.CalculateDeviceIndex(interaction.Type) != interaction.ParentOpticalDevice.Index)
						ret.Add(CreateItem("Invalid interaction type " + interaction.Type +
						                   ". Optical device index calculated by type is " +
						                   InteractionSH.CalculateDeviceIndex(interaction.Type) +
						                   ", expected " + interaction.ParentOpticalDevice.Index +
						                   " by parent optical device.", interaction));


					// A non-blank result lists the offending characters, and the item is only a
					// warning. The "s:" versus ":" suffix depends on whether more than one
					// character was returned.
					var problemCharString = InteractionSH.CheckForInvalidCharactersInInteraction(interaction.Type);
					if (!string.IsNullOrWhiteSpace(problemCharString))
						ret.Add(CreateItem("Interaction type should not contain character " + (problemCharString.Length > 1 ? "s:" : ":") + problemCharString + ".", interaction, false));

					// The first part is exempt from this rule. A later part is flagged only when
					// it is longer than one character and contains an Any or AnyExceptNon symbol,
					// so a part that is exactly that symbol passes.
					foreach (var part in InteractionSH.SplitFullInteraction(interaction.Type).Skip(1))
						if (part.Length > 1)
							if (part.Contains(InteractionSH.Any) || part.Contains(InteractionSH.AnyExceptNon))
								ret.Add(CreateItem("Invalid interaction type : " + interaction.Type +
								                   ". Can't combine symbols @, # with anything.", interaction));


					foreach (var part in InteractionSH.SplitFullInteraction(interaction.Type))
						if (part.Trim().Length != part.Length)
							ret.Add(CreateItem(
								"Invalid interaction type : " + interaction.Type +
								". Stage identifier can't start or end with whitespace.", interaction));
				}

				// Device 0 accepts only plain types. Any wildcard form, NON, or a matcher that
				// expands to more than one type is rejected.
				if (interaction.ParentOpticalDevice.Index == 0)
				{
					var typeString = interaction.Type;
					if (InteractionSH.IsInteractionAny(typeString) ||
					    InteractionSH.IsInteractionAnyExceptNon(typeString) ||
					    InteractionSH.IsInteractionStar(typeString) ||
					    InteractionSH.Non == typeString.ToUpperInvariant() ||
					    InteractionSH.ExpandInteractionMatcher(typeString).Count > 1)
						ret.Add(CreateItem("Invalid interaction type : " + typeString +
						                   ". Interactions in OPA device should be non-expandable (i.e. SIG, ILD are ok, [SIG][IDL], # are not ok.)",
							interaction));
				}
			}

			return ret;
		}


		/// <summary>
		/// When the first part of the type parses as an invariant-culture number, every input point
		/// must equal it exactly. For example, "800" fails a point whose Input is 800.0001.
		/// Otherwise the GDD-related names are checked.
		/// </summary>
		private List<SanityCheckItem> CheckMaybeCompressorGDDInteraction(Interaction interaction)
		{
			var ret = new List<SanityCheckItem>();


			if (double.TryParse(InteractionSH.SplitFullInteraction(interaction.Type).First(),
				System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo,
				out var wavelengthHint))
			{
				foreach (var point in interaction.InputPoints)
					if (point.Input != wavelengthHint)
						ret.Add(CreateItem(
							"Wavelength mismatch between interaction name and calibration point input wavelength, expected the same value, got: " +
							wavelengthHint.ToNiceString(6) + " and " + point.Input.ToNiceString(6) + " nm.", interaction));
			}
			else
			{
				var typeString = InteractionSH.SplitFullInteraction(interaction.Type).First();
				if (typeString == "GDDMIN" || typeString == "GDDMAX")
				{
					ret.AddRange(CheckContainsDummyCurve(interaction));
				}
				else if (typeString == "MINGDD" || typeString == "MAXGDD")
				{
					// Names in reversed word order are reported with the accepted spelling; for
					// example, MINGDD suggests GDDMIN.
					var expected = typeString.StartsWith("MIN") ? "GDDMIN" : "GDDMAX";
					ret.Add(CreateItem("Correct interaction name is " + expected + ", not " + typeString, interaction));
				}
				else if (typeString.StartsWith("GDDOFFSET"))
				{
					// GDDOFFSET-prefixed types need the dummy curve and must have no curve for any
					// other motor title.
					ret.AddRange(CheckContainsDummyCurve(interaction));

					if (interaction.MotorPositionCurves.Any(d => d.MotorTitle != "GDD Dummy"))
						ret.Add(CreateItem(
							"This interaction should contain only one motor curve - GDD Dummy. Remove other motors.", interaction));
				}
			}

			return ret;
		}


		private List<SanityCheckItem> CheckContainsDummyCurve(Interaction interaction)
		{
			var ret = new List<SanityCheckItem>();
			// The curve is matched by exact MotorTitle "GDD Dummy", not by motor index.
			var dummyCurve = interaction.MotorPositionCurves.FirstOrDefault(d => d.MotorTitle == "GDD Dummy");
			if (dummyCurve == null)
				ret.Add(CreateItem("This interaction should contain curve for motor named GDD Dummy", interaction));

			return ret;
		}

		/// <summary>
		/// Applies only to types whose first part starts with GDDOFFSET. Each input point must have
		/// an output equal to its input, using exact double equality.
		/// </summary>
		private List<SanityCheckItem> CheckMaybeCompressorGDDOffsetInteraction(Interaction interaction)
		{
			var ret = new List<SanityCheckItem>();
			if (!InteractionSH.SplitFullInteraction(interaction.Type).First().StartsWith("GDDOFFSET"))
				return ret;

			foreach (var point in interaction.InputPoints)
				if (point.Input != point.Output)
					ret.Add(CreateItem(
						"Wavelength mismatch for GDD offset calibration curve point, input and output wavelengths should be the same, but are: " +
						point.Input.ToNiceString(6) + " and " + point.Output.ToNiceString(6) + " nm.",
						interaction));

			return ret;
		}


		private bool MotorRangeChecker(MotorData motorData, double position)
		{
			// Converts without its own range check, so the steps can be negative or too large, and
			// the bounds are tested here: 0 through MaximalPosition, both inclusive.
			var steps = CommonMotorClientBase.ConvertUnitsToStepsNoRangeCheck(motorData.Affix, motorData.Factor,
				motorData.StepDivision,
				position);

			return steps >= 0 && steps <= motorData.MaximalPosition;
		}


		/// <summary>
		/// Checks a curve that follows another motor's curve in the same interaction. If the target
		/// curve is missing or the expression has an error, the method returns early. Otherwise the
		/// target curve's positions are passed through the expression and then range-checked
		/// against this curve's motor.
		/// </summary>
		private List<SanityCheckItem> CheckParametricMotorPositionCurve(ParametricMotorPositionCurve curve,
			Func<double, bool> motorRangeChecker)
		{
			var ret = new List<SanityCheckItem>();

			var targetCurve = curve.ParentInteraction.MotorPositionCurves.FirstOrDefault(d => d.MotorIndex == curve.TargetMotorIndex);
			if (targetCurve == null)
			{
				ret.Add(CreateItem("Motor curve to follow with motor index " + curve.TargetMotorIndex + " is not interaction.", curve));
				return ret;
			}

			// ExpressionHasError is only meaningful after at least one evaluation, so this call
			// must come before the error check.
			curve.SuperUnitsCalculator.CalculatePositionInSuperUnits(1); //< run this at least once to load everything, so several calls in loop below don't allocate unnecessary memory
			if (curve.SuperUnitsCalculator.ExpressionHasError)
			{
				ret.Add(CreateItem("Invalid position calculation expression " + curve.SuperUnitsCalculator.Expression + ".", curve));
				return ret;
			}

			var rangeCheckResult = CheckMotorPositionCurveMotorPositions(targetCurve, motorRangeChecker,
				pos => curve.SuperUnitsCalculator.CalculatePositionInSuperUnits(pos));

			// The items are recreated so that their path is this parametric curve's motor title
			// rather than the target curve's, while keeping the original critical flag.
			ret.AddRange(rangeCheckResult.Select(d => CreateItem(d.Description, curve, d.IsCritical)));

			return ret;
		}


		/// <summary>
		/// Reports repeated input wavelengths once each, then runs the range, coverage and
		/// step-size checks, which report their problems independently.
		/// </summary>
		private List<SanityCheckItem> CheckMotorPositionCurve(MotorPositionCurve curve,
			Func<double, bool> motorRangeChecker)
		{
			var ret = new List<SanityCheckItem>();
			foreach (var repeatedWavelength in
				from x in curve.Points
				group x by x.Input into x
				where x.Count() > 1
				select x.Key)
				ret.Add(CreateItem(
					"Same wavelength in multiple MotorPositionCurve points:" +
					repeatedWavelength.ToNiceString(6) + " nm.",
					curve));


			ret.AddRange(CheckMotorPositionCurveMotorPositions(curve, motorRangeChecker));
			ret.AddRange(CheckMotorPositionCurveWavelengthCoverage(curve));
			ret.AddRange(CheckMotorPositionCurveForStrangelySmallStepSizes(curve));
			return ret;
		}

		/// <summary>
		/// Sorts by input and compares neighbours. For 800.0 and 800.05 the difference is 0.05,
		/// which is flagged. For 800.0 and 800.001 the difference is at most 0.0011, so it passes,
		/// as does 800.0 to 800.2. The 0.0011 limit lets a 0.001 step with a small floating-point
		/// error still pass.
		/// </summary>
		private List<SanityCheckItem> CheckMotorPositionCurveForStrangelySmallStepSizes(MotorPositionCurve curve)
		{
			if (curve.Points.Count < 2)
				return new List<SanityCheckItem>();

			return
				curve.Points
					.OrderBy(d => d.Input)
					.Pairwise((x, y) =>
					{
						var difference = y.Input - x.Input;
						
						return (
								isWrongFarFromSteppingBlind: difference <= 0.1 && difference > 0.0011,
								message: $"Wavelength difference between points at {x.Input.ToNiceString(6)} and {y.Input.ToNiceString(6)} nm is <= 0.1, but > 0.001. Use wavelength step size 0.001 nm for staircase-like jumps.");
					})
					.Where(d => d.isWrongFarFromSteppingBlind)
					.Select(d => CreateItem(d.message, curve, false))
					.ToList();
		}

		private List<SanityCheckItem> CheckMotorPositionCurveMotorPositions(MotorPositionCurve curve,
			Func<double, bool> motorRangeChecker, Func<double, double> optionalMotorPosRemap = null)
		{
			var ret = new List<SanityCheckItem>();
			// Additive curves are not range-checked at all.
			if (curve.ConflictOption == PositionConflictOption.Additive)
				return ret;

			foreach (var curvePoint in curve.Points)
			{
				// The position checked is the point output plus the curve Offset, passed through
				// the remap when one is given (for parametric curves). For example, output 1200
				// with offset -50 checks 1150.
				var steps = curvePoint.Output + curve.Offset;
				if (optionalMotorPosRemap != null)
					steps = optionalMotorPosRemap(steps);
				if (!motorRangeChecker(steps))
					ret.Add(CreateItem(
						"Motor position for wavelength " + curvePoint.Input.ToNiceString(6) +
						" nm is out of range of valid motor positions.", curve));
				// When this curve drives the background motor and the offset is nonzero, the
				// position shifted by BackgroundOffset must also be in range.
				if (curve.ParentInteraction.BackgroundMotor == curve.MotorIndex &&
				    curve.ParentInteraction.BackgroundOffset != 0d)
				{
					var backgroundSteps = steps + curve.ParentInteraction.BackgroundOffset;
					if (optionalMotorPosRemap != null)
						backgroundSteps = optionalMotorPosRemap(backgroundSteps);
					if (!motorRangeChecker(backgroundSteps))
						ret.Add(CreateItem("Motor position for wavelength " + curvePoint.Input.ToNiceString(6) +
						                   " nm for background measurement is out of range of valid motor positions.",
							curve));
				}
			}

			return ret;
		}


		private List<SanityCheckItem> CheckMotorPositionCurveWavelengthCoverage(MotorPositionCurve curve)
		{
			var ret = new List<SanityCheckItem>();

			// A curve with fewer than two points is reported as empty, which is critical, and no
			// range checks follow.
			if (curve.Points.Count < 2)
			{
				ret.Add(CreateItem(
					"Empty motor calibration curve.", curve));
				return ret;
			}

			var minX = curve.Points.Min(x => x.Input);
			var maxX = curve.Points.Max(x => x.Input);
			var motorCurveRange = new Mint.Abstractions.Generic.DoubleRange(minX, maxX);

			// No overlap with the parent's OutputRange is critical. Otherwise, gaps at either end
			// are warnings. For example, points from 700 to 900 against a parent range of 650 to
			// 950 give two warnings.
			if (motorCurveRange.FindIntersection(curve.ParentInteraction.OutputRange).IsEmpty)
			{
				ret.Add(CreateItem(
					"Motor curve wavelength range doesn't have intersection with wavelength range of parent interaction.",
					curve));
			}
			else
			{
				if (minX > curve.ParentInteraction.OutputRange.From)
					ret.Add(CreateItem("Motor curve does not cover full wavelength range of parent interaction. Min wavelength: " +
					                   minX.ToNiceString(6) + " nm, parent interaction min wavelength: " +
					                   curve.ParentInteraction.OutputRange.From.ToNiceString(6), curve, false));

				if (maxX < curve.ParentInteraction.OutputRange.To)
					ret.Add(CreateItem("Motor curve does not cover full wavelength range of parent interaction. Max wavelength: " +
					                   maxX.ToNiceString(6) + " nm, parent interaction max wavelength: " +
					                   curve.ParentInteraction.OutputRange.To.ToNiceString(6), curve, false));
			}
			
			return ret;
		}


		/// <summary>
		/// Reports repeated input wavelengths in a device output curve, then checks coverage.
		/// </summary>
		private List<SanityCheckItem> CheckOtherDeviceCurve(DeviceOutputCurve curve)
		{
			var ret = new List<SanityCheckItem>();
			foreach (var repeatedWavelength in
				from x in curve.Points
				group x by x.Input into x
				where x.Count() > 1
				select x.Key)
				ret.Add(CreateItem(
					"Same wavelength in multiple DeviceOutputCurve points:" +
					repeatedWavelength.ToNiceString(6) + " nm.",
					curve));

			ret.AddRange(CheckOtherDeviceCurveWavelengthCoverage(curve));

			return ret;
		}


		/// <summary>
		/// Works like the motor-curve coverage check but has no intersection test, so a curve
		/// entirely outside the parent range gets only the two non-critical gap warnings.
		/// </summary>
		private List<SanityCheckItem> CheckOtherDeviceCurveWavelengthCoverage(DeviceOutputCurve curve)
		{
			var ret = new List<SanityCheckItem>();

			if (curve.Points.Count < 2)
			{
				ret.Add(CreateItem(
					"Empty other device calibration curve.", curve));
				return ret;
			}

			var minX = curve.Points.Min(x => x.Input);
			var maxX = curve.Points.Max(x => x.Input);
			if (minX > curve.ParentInteraction.OutputRange.From)
				ret.Add(CreateItem("Other device curve does not cover full wavelength range of parent interaction. Min wavelength: " +
				                   minX.ToNiceString(6) + " nm, parent interaction min wavelength: " +
				                   curve.ParentInteraction.OutputRange.From.ToNiceString(6), curve, false));

			if (maxX < curve.ParentInteraction.OutputRange.To)
				ret.Add(CreateItem("Other device curve does not cover full wavelength range of parent interaction. Max wavelength: " +
				                   maxX.ToNiceString(6) + " nm, parent interaction max wavelength: " +
				                   curve.ParentInteraction.OutputRange.To.ToNiceString(6), curve, false));

			return ret;
		}


		/// <summary>
		/// Each overload sets the item's path from the object it reports on: the device title,
		/// interaction type, motor title or target device serial number.
		/// </summary>
		private SanityCheckItem CreateItem(string description, OpticalDevice device, bool isCritical = true)
		{
			return new SanityCheckItem(description, device.Title, isCritical);
		}

		private SanityCheckItem CreateItem(string description, Interaction interaction, bool isCritical = true)
		{
			return new SanityCheckItem(description, interaction.Type, isCritical);
		}

		private SanityCheckItem CreateItem(string description, MotorPositionCurve curve, bool isCritical = true)
		{
			return new SanityCheckItem(description, curve.MotorTitle, isCritical);
		}

		private SanityCheckItem CreateItem(string description, ParametricMotorPositionCurve curve, bool isCritical = true)
		{
			return new SanityCheckItem(description, curve.MotorTitle, isCritical);
		}

		private SanityCheckItem CreateItem(string description, DeviceOutputCurve curve, bool isCritical = true)
		{
			return new SanityCheckItem(description, curve.TargetDeviceSerialNumber, isCritical);
		}
	}
}
