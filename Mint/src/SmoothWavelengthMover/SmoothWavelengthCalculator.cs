/*
 * Plans synchronized motor moves through a list of wavelength points and searches for the fastest
 * scan speed that such a plan allows. CalculateMovementData clones the input, drops motors whose
 * step position never changes and checks separation consistency. CalculateSpeeds then turns each
 * pair of neighbouring points into one dictionary of per-motor MotorOneStepData under a
 * constant-acceleration model, retrying a segment once with a stretched duration. A forward pass
 * from standstill and a backward pass to standstill rewrite speeds and end positions so that each
 * segment's end matches the next segment's start. Motor parameters, unit-to-step conversion and
 * motor names all come from Injected, which only the one-argument constructor sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoreLinq;
using Mint.Services;
using Newtonsoft.Json;
using Utils;

namespace Mint.SmoothWavelengthMover
{
    /// <summary>
    /// Calculates smooth wavelength trajectories and related parameters.
    /// </summary>
    partial class SmoothWavelengthCalculator
    {
        /// <summary>
        /// Runs the forward (accelerating) pass and runs the backward (decelerating) pass only if
        /// the forward pass returns true. True from both means the plan is usable; false makes
        /// CalculateSpeeds report "Failed on boundary conditions."
        /// </summary>
        private bool ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsNew(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            var retVal = ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsSingleSideAccelerating(stepsInfos);
            if (!retVal) return retVal;
            retVal = ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsSingleSideDeccelerating(stepsInfos);
            return retVal;
        }

        /// <summary>
        /// Walks segments forward from a standstill start, chaining each adjusted segment into the
        /// next. The value named failed is AllMotorsCanReachTargetSpeed's result, so the pass
        /// returns true at the first segment where every motor reaches its target speed, and false
        /// if no segment before the last does. A list of one segment never enters the loop and
        /// returns false; an empty list throws in SetZerosOnStart.
        /// </summary>
        private bool ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsSingleSideAccelerating(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            SetZerosOnStart(stepsInfos);
            for (int i = 0; i < stepsInfos.Count - 1; i++)
            {
                var step = stepsInfos[i];
                // The adjusted copy replaces the list entry, so any other reference to the
                // original objects keeps the unadjusted values.
                var clonedStep = step.DeepCloneUsingJsonSerialization();
                var failed = AdjustSingleStepForBoundaryConditionsAccelerating(clonedStep);
                stepsInfos[i] = clonedStep;

                foreach (int m in clonedStep.Keys)
                {
                    // The next segment starts where this one actually ended and at the speed it
                    // actually reached, not at the requested end position and speed.
                    stepsInfos[i + 1][m].InitialSpeed = clonedStep[m].TargetSpeed;
                    stepsInfos[i + 1][m].StartPos = clonedStep[m].ActualEndPos;
                }

                // Propagation comes before this check, so the segment after the stopping point
                // still starts from the adjusted state.
                if (failed) return true;
            }
            return false;
        }
        /// <summary>
        /// Mirrors the forward pass, starting from a forced stop at the end of the last segment and
        /// walking back to index 1. Each adjusted segment's InitialSpeed and StartPos become the
        /// previous segment's TargetSpeed and ActualEndPos. Only the last segment is adjusted with
        /// stopping enabled. Segment 0 is never adjusted here; it only receives values from segment
        /// 1.
        /// </summary>
        private bool ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsSingleSideDeccelerating(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            SetZerosOnEnd(stepsInfos);
            for (int i = stepsInfos.Count - 1; i >= 1; i--)
            {
                var step = stepsInfos[i];
                var clonedStep = step.DeepCloneUsingJsonSerialization();
                var failed = AdjustSingleStepForBoundaryConditionsDeccelerating(clonedStep, i == stepsInfos.Count - 1);
                stepsInfos[i] = clonedStep;

                foreach (int m in clonedStep.Keys)
                {
                    stepsInfos[i - 1][m].TargetSpeed = clonedStep[m].InitialSpeed;
                    stepsInfos[i - 1][m].ActualEndPos = clonedStep[m].StartPos;
                }

                // When every motor reaches its target speed in this segment, the pass ends
                // successfully, but ResetZerosOnEnd first undoes the forced stop on the last
                // segment.
                if (failed)
                {
                    ResetZerosOnEnd(stepsInfos);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forces every motor in the first segment to start from rest, whatever constant speed
        /// CalculateSegmentInfoForMotor gave it.
        /// </summary>
        private void SetZerosOnStart(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            foreach (var kv in stepsInfos.First())
            {
                kv.Value.InitialSpeed = 0;
            }
        }

        /// <summary>
        /// Forces every motor to end the last segment at rest.
        /// </summary>
        private void SetZerosOnEnd(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            foreach (var kv in stepsInfos.Last())
            {
                kv.Value.TargetSpeed = 0;
            }
        }

        /// <summary>
        /// Afterwards the last segment's TargetSpeed equals its InitialSpeed and its ActualEndPos
        /// equals EndPos, so it has no speed change and no gap between the requested and the actual
        /// end.
        /// </summary>
        private void ResetZerosOnEnd(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            foreach (var kv in stepsInfos.Last())
            {
                kv.Value.TargetSpeed = kv.Value.InitialSpeed;
                kv.Value.ActualEndPos = kv.Value.EndPos;
            }
        }

        /// <summary>
        /// Gives the common segment duration for the forward pass: each motor's time to cover
        /// DiffAfterError while going from InitialSpeed to TargetSpeed. Infinite times are dropped
        /// and the largest remaining time is kept. MaxBy yields every element with the largest
        /// duration and First takes one of them. If every motor's duration is infinite, an
        /// exception is thrown.
        /// </summary>
        private double CalculateSlowestDurationFixedInitialSpeed(Dictionary<int, MotorOneStepData> step)
        {
            var slowestMotor = step.Keys.Select(m => new { m = m, duration = CalculateMotorDurationForSegment(step[m].InitialSpeed, step[m].TargetSpeed, step[m].DiffAfterError, Injected.PhysicalMotorParameters[m]) })
                                     .Where(x => x.duration < double.PositiveInfinity)
                                     .ToList()
                                     .MaxBy(x => x.duration)
                                     .First();
            var duration = slowestMotor.duration;
            return duration;
        }

        /// <summary>
        /// Backward-pass counterpart: takes the largest finite
        /// CalculateMinSegmentTimeWithFixedTargetSpeed over all motors, passing stopsOnEnd through
        /// for the last segment. The same exception applies when every duration is infinite.
        /// </summary>
        private double CalculateSlowestDurationFixedTargetSpeed(Dictionary<int, MotorOneStepData> step, bool stopsOnEnd)
        {
            var slowestMotor = step.Keys.Select(m => new { m = m, duration = CalculateMinSegmentTimeWithFixedTargetSpeed(step[m], Injected.PhysicalMotorParameters[m], stopsOnEnd) })
                                                                            .Where(x => x.duration < double.PositiveInfinity)
                                                                            .ToList()
                                                                            .MaxBy(x => x.duration)
                                                                            .First();
            var duration = slowestMotor.duration;
            return duration;
        }

        /// <summary>
        /// Compares each motor's required speed change with what its acceleration allows in
        /// duration. The required change is InitialSpeed when the segment stops at its end,
        /// otherwise SpeedDiff. Example with acceleration 1000 and duration 0.5: without stopping
        /// the reachable change is 500; when stopping with TargetSpeed 200, 0.2 goes to braking and
        /// the reachable change drops to 300. An empty step returns true.
        /// </summary>
        private bool AllMotorsCanReachTargetSpeed(Dictionary<int, MotorOneStepData> step, double duration, bool stopsOnEnd)
        {
            return step.Keys.Select(m => new { m = m, reachableDiff = CalculateMaxReachableSpeedDifferenceInSegment(step[m], m, duration, stopsOnEnd), requiredDiff = stopsOnEnd ? step[m].InitialSpeed : step[m].SpeedDiff })
                            .ToList()
                            .All(x => Math.Abs(x.requiredDiff) <= x.reachableDiff);
        }

        /// <summary>
        /// Gives all motors the slowest motor's duration. If every motor can reach its target speed
        /// in that time, AdjustAccelerationToMeetTargetTime is applied; otherwise each motor gets a
        /// new target speed. The lazy Select only runs because of the trailing All, and All stops
        /// at the first false return, leaving later motors unchanged.
        /// </summary>
        private bool AdjustSingleStepForBoundaryConditionsAccelerating(Dictionary<int, MotorOneStepData> step)
        {
            var duration = CalculateSlowestDurationFixedInitialSpeed(step);
            var allCanReachTargetSpeed = AllMotorsCanReachTargetSpeed(step, duration, false);
            step.Keys.Select(m => allCanReachTargetSpeed ? AdjustAccelerationToMeetTargetTime(step[m], m, duration) : AdjustTargetSpeedToMeetTargetTime(step[m], m, duration)).All(x => x);
            return allCanReachTargetSpeed;
        }

        /// <summary>
        /// isStoping is true only for the last segment. mustRestart is passed as true whenever some
        /// motor cannot make its required speed change in the common duration.
        /// </summary>
        private bool AdjustSingleStepForBoundaryConditionsDeccelerating(Dictionary<int, MotorOneStepData> step, bool isStoping)
        {
            var duration = CalculateSlowestDurationFixedTargetSpeed(step, isStoping);
            var allCanReachTargetSpeed = AllMotorsCanReachTargetSpeed(step, duration, isStoping);
            step.Keys.Select(m => AdjustTargetSpeedToMeetTargetTimeDeccelerating(step[m], m, duration, stopped: isStoping, mustRestart: !allCanReachTargetSpeed)).All(x => x);
            return allCanReachTargetSpeed;
        }

        /// <summary>
        /// Keeps InitialSpeed and targetTime fixed and solves for the cruise speed that covers
        /// DiffAfterError. TimeSpent comes from the segment-duration model, while ActualEndPos
        /// comes from the distance travelled in exactly targetTime, so the two are computed
        /// independently. Always returns true.
        /// </summary>
        private bool AdjustTargetSpeedToMeetTargetTime(MotorOneStepData stepData, int motorIndex, double targetTime)
        {
            var motorParameterParameters = Injected.PhysicalMotorParameters[motorIndex];
            var targetSpeed = CalculateTargetSpeedForDuration(
                v: stepData.InitialSpeed,
                t: targetTime,
                diff: stepData.DiffAfterError,
                motorParameters: motorParameterParameters);
            var durationForSegment = CalculateMotorDurationForSegment(
                initialSpeed: stepData.InitialSpeed,
                targetSpeed: targetSpeed,
                positionDiff: stepData.DiffAfterError,
                motorParameters: motorParameterParameters);
            var calculatedMotorDistance = CalculateMotorDistance(stepData.InitialSpeed, targetSpeed, targetTime, motorParameterParameters);
            stepData.TimeSpent = durationForSegment;
            stepData.ActualEndPos = calculatedMotorDistance + stepData.StartPos;
            stepData.TargetSpeed = targetSpeed;
            return true;
        }
        /// <summary>
        /// Calculates the initial speed that lets the motor cover stepData.DiffAfterError in time t and reach stepData.TargetSpeed.
        /// Returns NaN when the position error exceeds maxError or the timing can't be met.
        /// </summary>
        private double CalcInitialSpeed(MotorOneStepData stepData, PhysicalMotorParameters motorParameters, double t, double maxError, bool stop)
        {
            // The profile runs, in time order: a ramp of t3 from vnew to TargetSpeed at
            // acceleration a, then t1 at constant TargetSpeed, then, when stop is set, t2 of
            // braking to zero. Example without stop, with TargetSpeed 100, a 1000, DiffAfterError
            // 60 and t 0.5: t1 = 0.3586 and t3 = 0.1414, so vnew = 241.4. The areas are 24.14 +
            // 35.86 + 0 = 60, the residual is 0, and 241.4 is returned.
            var a = motorParameters.Acceleration;
            var initialSpeedCalc = stop ?CalcT1WithStop(stepData.TargetSpeed, a, stepData.DiffAfterError, t) : CalcT1NoStop(stepData.TargetSpeed, a, stepData.DiffAfterError, t);

            var t1 = initialSpeedCalc.Item2;
            var t2 = stop ? CalcT2(stepData.TargetSpeed, a) : 0;
            var t3 = t - t1 - t2;
            // The sign says whether the motor must start faster (+1) or slower (−1) than
            // TargetSpeed; 0 makes vnew equal TargetSpeed.
            var sign = initialSpeedCalc.Item1;
            var vnew = stepData.TargetSpeed + t3 * a * sign;
            var diffA1 = (vnew + stepData.TargetSpeed) * t3 / 2;
            var diffA2 = stepData.TargetSpeed * t1;
            var diffA3 = stepData.TargetSpeed * t2 / 2;
            var diff = diffA1 + diffA2 + diffA3 - stepData.DiffAfterError;
            // A negative phase time means the profile does not fit into t.
            if (t3 < 0 || t1 < 0) return double.NaN;
            if (Math.Abs(diff) > maxError) return double.NaN;
            return vnew;
        }

        /// <summary>
        /// Finds the shortest duration, on a grid growing by 1% per step, for which some initial
        /// speed covers DiffAfterError and ends at TargetSpeed, stopping afterwards when stopsOnEnd
        /// is set. The search stops before 1; starting from 0.01 that is about 463 tries. When
        /// stopping, an initial speed whose sign is opposite to the current InitialSpeed is
        /// rejected.
        /// </summary>
        private double CalculateMinSegmentTimeWithFixedTargetSpeed(MotorOneStepData stepData, PhysicalMotorParameters motorParameters, bool stopsOnEnd)
        {
            var duration1 = stepData.DiffAfterError / stepData.InitialSpeed;
            var duration2 = stepData.DiffAfterError / stepData.TargetSpeed;
            // A zero distance, or a speed that is zero or points away from DiffAfterError, gives a
            // non-positive or infinite time, which becomes infinity. If both times are infinite
            // the loop is skipped.
            if (duration1 <= 0) duration1 = double.PositiveInfinity;
            if (duration2 <= 0) duration2 = double.PositiveInfinity;
            // Allowed mismatch between the profile's distance and DiffAfterError, in the same
            // units.
            var maxError = 8;
            for (var time = Math.Min(duration1, duration2); time < 1; time = time * 1.01)
            {
                var v = CalcInitialSpeed(stepData, motorParameters, time, maxError, stopsOnEnd);
                if (!double.IsNaN(v) && ((stopsOnEnd && Math.Sign(v) * Math.Sign(stepData.InitialSpeed) != -1) || !stopsOnEnd) && !double.IsNaN(v)) return time;
            }
            // Fallback for stopping: the time to cover DiffAfterError from rest at constant
            // acceleration, e.g. 500 at acceleration 1000 gives 1. Without stopping the result is
            // infinity, which CalculateSlowestDurationFixedTargetSpeed ignores.
            if (stopsOnEnd) return Math.Sqrt(Math.Abs((2 * stepData.DiffAfterError) / motorParameters.Acceleration));
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Solves t1 so that a ramp of sqrt(|detSign|/a), a cruise of t1 and braking of |v/a|
        /// together cover d in time t; the ramp's signed extra area is detSign/2. The sign of
        /// detSign picks the ramp direction. Needs a &gt; 0 for Math.Sqrt(a).
        /// </summary>
        private Tuple<int, double> CalcT1WithStop(double v, double a, double d, double t)
        {
            var detSign = 2 * d - 2 * t * v + v * Math.Abs(v / a);
            return Tuple.Create(Math.Sign(detSign), t - Math.Abs(v / a) - Math.Sqrt(Math.Abs(detSign)) / Math.Sqrt(a));
        }
        /// <summary>
        /// Without braking, the distance beyond cruising at v, cond = d − t·v, is made up by a ramp
        /// triangle of area a·t3²/2. So t3 = sqrt(2|cond|/a) and t1 = t − t3; a negative t1 means t
        /// is too short.
        /// </summary>
        private Tuple<int, double> CalcT1NoStop(double v, double a, double d, double t)
        {
            var cond = d - t * v;
            return Tuple.Create(Math.Sign(cond), t - Math.Sqrt(2 * Math.Abs(cond) / a));
        }
        /// <summary>
        /// Braking time from v to zero, e.g. v 200 at a 1000 gives 0.2.
        /// </summary>
        private double CalcT2(double v, double a)
        {
            return Math.Abs(v / a);
        }


        /// <summary>
        /// When stopping, the braking time from TargetSpeed is reserved first and only the
        /// remaining time counts toward the speed change. A braking time longer than duration
        /// leaves no time at all.
        /// </summary>
        private double CalculateMaxReachableSpeedDifferenceInSegment(MotorOneStepData stepData, int motorIndex, double duration, bool isStoping)
        {
            var motorParameterParameters = Injected.PhysicalMotorParameters[motorIndex];
            var slowDurationIfStopping = isStoping ? Math.Abs(stepData.TargetSpeed / motorParameterParameters.Acceleration) : 0;
            var durationTraveling = duration - slowDurationIfStopping;
            if (slowDurationIfStopping > duration) durationTraveling = 0;
            return Math.Abs(durationTraveling * motorParameterParameters.Acceleration);
        }

        /// <summary>
        /// Provides per-motor PhysicalMotorParameters, unit-to-step conversion and motor names. It
        /// stays unset with the parameterless constructor, so the calculation methods need the
        /// other constructor.
        /// </summary>
        private ISmoothWavelengthCalculatorInputs Injected { get; }

        /// <summary>
        /// A motor fails by time when |targetTime − TimeSpent| / targetTime exceeds 1 + this value.
        /// With 0.02, a target of 0.1 fails only once TimeSpent passes 0.202 or is negative.
        /// </summary>
        public double MaxMotorTimingError { get; set; } = 0.02;



        public SmoothWavelengthCalculator(ISmoothWavelengthCalculatorInputs injected)
        {
            Injected = injected;
        }

        public SmoothWavelengthCalculator()
        {
        }

        /// <summary>
        /// Full-precision search starting at 200 nm/s. Returns the last failure message with the
        /// highest working speed, or 0 when the search does not settle. The caller's p is left at
        /// the last speed tried.
        /// </summary>
        public Tuple<string, double> CalculateMaxPossibleSpeed(SmoothWavelengthSetterParams p,
            Func<SmoothWavelengthSetterParams, List<WavelengthCalculationResult>> getWavelengthCalcDependingOnSpeed)
        {
            var retVal = CalculateMaxPossibleSpeedInner(p, getWavelengthCalcDependingOnSpeed, MaxPossibleSpeedFoundExactEnoughRatio, 200, double.NaN);
            return Tuple.Create(retVal.Item1.ErrorMessage, retVal.Item2);
        }

        /// <summary>
        /// Same search with a stop ratio of 1.25, so it needs fewer callback calls. The returned
        /// speed may lie up to a factor 1.25 below the lowest failing speed.
        /// </summary>
        public Tuple<string, double> CalculateMaxPossibleSpeedFast(SmoothWavelengthSetterParams p,
            Func<SmoothWavelengthSetterParams, List<WavelengthCalculationResult>> getWavelengthCalcDependingOnSpeed)
        {
            var retVal = CalculateMaxPossibleSpeedInner(p, getWavelengthCalcDependingOnSpeed, MaxPossibleSpeedFoundExactEnoughRatioForFastCalculation, 200, double.NaN);
            return Tuple.Create(retVal.Item1.ErrorMessage, retVal.Item2);
        }

        /// <summary>
        /// Stop ratio of lowestBad / highestGood for CalculateMaxPossibleSpeed.
        /// </summary>
        double MaxPossibleSpeedFoundExactEnoughRatio = 1.05;
        /// <summary>
        /// This is faster and used for simulated calcultion, because such calculation, requires a lot of computational power.
        /// </summary>
        double MaxPossibleSpeedFoundExactEnoughRatioForFastCalculation = 1.25;


        /// <summary>
        /// Uses binary search to calculate the maximum possible speed for smooth wavelength setting.
        /// I can use derivatives to faster converge, but it shoudln't be necessary.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="getWavelengthCalcDependingOnSpeed"></param>
        /// <param name="goodBadRatioToAchieve">Ratio between the lowest failing and the highest working speed at which the search stops. The nearer the number is to 1, the nearer the binary search will get to the real result, but the longer it will take. There is no guarantee that this converges; the search gives up after a fixed number of attempts.</param>
        /// <param name="initialTryA">Initial try for speed (in nm/s))</param>
        /// <param name="intitialTryB">Initial try for speed (in nm/s))</param>
        private Tuple<SmoothWavelengthSetterCalculationResult, double> CalculateMaxPossibleSpeedInner(SmoothWavelengthSetterParams p,
            Func<SmoothWavelengthSetterParams, List<WavelengthCalculationResult>> getWavelengthCalcDependingOnSpeed,
            double goodBadRatioToAchieve, double initialTryA, double intitialTryB)
        {
            // Each attempt gets points for the current speed from the callback and runs
            // CalculateMovementData on them. Until a failure is seen the speed doubles; after that
            // it moves to the midpoint of highestGood and lowestBad. Example with ratio 1.05 where
            // 400 fails: 200 works, 400 fails, then 300, 350, 375 and 387.5 work. 400/387.5 =
            // 1.032 ends the search with 387.5; if 20 attempts do not settle it, 0 is returned.
            const int MAX_NUMER_OF_ATTEMPTS = 20;
            p.NanometersPerSeconds = initialTryA;
            
            // NaN means no override. Otherwise the speed chosen after the first attempt is
            // replaced by intitialTryB.
            var initialIsDone = double.IsNaN(intitialTryB);
            double lowestBad = double.NaN, highestGood = 0;

            // Keeps the last failing result so its ErrorMessage can be returned; it stays an empty
            // result if nothing fails.
            var badResult = new SmoothWavelengthSetterCalculationResult();
            for (int i = 0; i < MAX_NUMER_OF_ATTEMPTS; i++)
            {
                var wavelengtCalc = getWavelengthCalcDependingOnSpeed(p);
                var calculationResult = CalculateMovementData(p, wavelengtCalc);

                if (calculationResult.IsSucces)
                {
                        highestGood = Math.Max(highestGood, p.NanometersPerSeconds);
                        if (double.IsNaN(lowestBad))
                        {
                            p.NanometersPerSeconds = p.NanometersPerSeconds * 2;
                        }
                        else if (!double.IsNaN(lowestBad))
                        {
                            double newReal0 = (lowestBad + highestGood) / 2;
                            p.NanometersPerSeconds = newReal0;
                        }
                }
                else
                {
                    badResult = calculationResult;

                    lowestBad = p.NanometersPerSeconds;
                    double newReal0 = (lowestBad + highestGood) / 2;
                    p.NanometersPerSeconds = newReal0;
                }

                if (!initialIsDone)
                {
                    p.NanometersPerSeconds = intitialTryB;
                    initialIsDone = true;
                }

                // While lowestBad is NaN this comparison is false, so success can only be reported
                // after at least one failure.
                if (highestGood != 0 && (lowestBad / highestGood) <= goodBadRatioToAchieve)
                    return Tuple.Create(badResult, highestGood);

                // If every try fails, the speed bisects toward zero: 200, 100, 50 … 0.78. Once a
                // failing speed is below 1, the search gives up with 0.
                if (lowestBad < 1) return Tuple.Create(badResult, 0.0);
            }

            return Tuple.Create(badResult, 0.0);
        }

        /// <summary>
        /// Returns an empty string when the points are consistent, otherwise a message. A point
        /// with a motor placed by SeparationLogic fails first; only moving motors remain at this
        /// stage. Then the visible message lists of all points must be equal, compared as JSON
        /// text. An empty list passes.
        /// </summary>
        private string CheckForSeparationMotorsAndMessages(List<WavelengthCalculationResult> wavelengthCalculationResult)
        {
            foreach (var wr in wavelengthCalculationResult)
            {
                var separationMotors = wr.MotorPositions.Where(x => x.Value.DecidedBy == MotorPositionDecidedByEnum.SeparationLogic);
                if (separationMotors.Count() > 0)
                    return "Separation motors with non-constant position: " + string.Join(", ", separationMotors.Select(x => Injected.GetMotorNameFromIndex(x.Key))) + "; Wavelength: " + wr.Output.ToNiceString(6) + " nm.";
            }

            var messages = wavelengthCalculationResult.Select(x =>
                JsonConvert.SerializeObject(x.Messages.Where(y => y.IsHidden == false).ToList()))
                .ToList();

            if (!messages.All(x => x == messages.FirstOrDefault()))
                return "Non constant separation messages.";

            return string.Empty;
        }

        /// <summary>
        /// Calculates movement data for the given timestamps and positions. This is a main function in this class.
        /// </summary>
        /// <returns>Function result</returns>
        public SmoothWavelengthSetterCalculationResult CalculateMovementData(
            SmoothWavelengthSetterParams data,
            List<WavelengthCalculationResult> wavelengthCalculationResult)
        {
            // The clone is taken first because stripping removes motors from the caller's list. A
            // successful result carries the untouched copy, while the speed plan uses only moving
            // motors.
            var originWavelengthCalculationResult = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(wavelengthCalculationResult);

            StripNonMovingMotorsFromWavelengthCalculationResult(wavelengthCalculationResult);

            // IgnoreSeparationConfiguration skips the check entirely. Only this failure sets
            // CantSetWavelength.
            var separationConfigurationCheckResult = data.IgnoreSeparationConfiguration ? string.Empty : CheckForSeparationMotorsAndMessages(wavelengthCalculationResult);

            if (!string.IsNullOrWhiteSpace(separationConfigurationCheckResult))
            {
                return new SmoothWavelengthSetterCalculationResult { IsSucces = false, ErrorMessage = separationConfigurationCheckResult, CantSetWavelength = true };
            }

            var speedCalcResult = CalculateSpeeds(wavelengthCalculationResult, data);
            if (!string.IsNullOrWhiteSpace(speedCalcResult.Item1))
            {
                return new SmoothWavelengthSetterCalculationResult { IsSucces = false, ErrorMessage = speedCalcResult.Item1 };
            }

            return new SmoothWavelengthSetterCalculationResult(originWavelengthCalculationResult, speedCalcResult.Item2) { IsSucces = true, MasterMotorIndex = SelectMasterMotorIndex(speedCalcResult.Item2)};
        }

        /// <summary>
        /// Selects the master motor as the motor with the lowest goodness value over the entire scan.
        /// </summary>
        private int SelectMasterMotorIndex(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            // Motor keys come from the first segment and goodness covers all segments. On a tie,
            // IndexOf picks the first motor in enumeration order.
            var motorIndexes = stepsInfos.First().Keys.ToList();
            var goodnesses = motorIndexes.Select(x => CalculateGoodnessForMasterMotor(stepsInfos, x)).ToList();
            var min = goodnesses.Min();
            int indexInList = goodnesses.IndexOf(min);
            return motorIndexes[indexInList];
        }

        /// <summary>
        /// We will remove motors from the scan if they don't move at all over the whole wavelength calculation result.
        /// </summary>
        private void StripNonMovingMotorsFromWavelengthCalculationResult(List<WavelengthCalculationResult> data)
        {
            // Only motors present in the first point are examined. Positions are compared after
            // conversion to steps, so unit positions that map to the same step count once.
            // Example: positions converting to 1200, 1200, 1200 leave one distinct value, so that
            // motor is dropped from every point.
            var motors = data.First().MotorPositions.Keys;

            var motorsUsedList = new Dictionary<int, List<double>>();
            foreach (var motor in motors)
            {
                motorsUsedList.Add(motor, new List<double>());
            }

            foreach (var line in data)
            {
                foreach (var motor in motors)
                {
                    if (line.MotorPositions.ContainsKey(motor))
                    {
                        var steps = Injected.ConvertPositionToStepsIfInUnits(motor, line.MotorPositions[motor]);
                        if (!motorsUsedList[motor].Contains(steps))
                            motorsUsedList[motor].Add(steps);
                    }
                }
            }

            {
                var neverMovingMotors = new List<int>();
                foreach (var motorUsed in motorsUsedList)
                {
                    if (motorUsed.Value.Count < 2)
                        neverMovingMotors.Add(motorUsed.Key);
                }

                // Removal runs only after collection ends, because motors is a live view of the
                // first point's keys and a dictionary must not change while it is enumerated.
                foreach (var motor in neverMovingMotors)
                {
                    foreach (var line in data)
                    {
                        line.MotorPositions.Remove(motor);
                    }
                }
            }
        }

        /// <summary>
        /// Continues from the previous segment's ActualEndPos rather than its EndPos, so position
        /// error carries forward, and from the previous TargetSpeed. The first segment uses a
        /// clamped constant speed with no acceleration. Later segments solve for a cruise speed
        /// that covers the distance in targetTime.
        /// </summary>
        private MotorOneStepData CalculateSegmentInfoForMotor(MotorOneStepData previousStepData, int targetPosition,
            double targetTime, PhysicalMotorParameters motorParameters, bool isForFirstPoint)
        {
            var result = new MotorOneStepData();

            double startPosition = previousStepData.ActualEndPos;
            double endPosition = targetPosition;
            double positionDifference = endPosition - startPosition;
            double initialSpeed = previousStepData.TargetSpeed;
            double targetSpeed = double.NaN;
            if (isForFirstPoint)
            {
                targetSpeed = CalculateTargetSpeedForDurationConstantSpeed(targetTime, positionDifference, motorParameters);
                initialSpeed = targetSpeed;
            }
            else
            {
                // A non-positive time skips the solver, e.g. two points with the same wavelength
                // give targetTime 0, so the target speed equals the initial speed.
                if (targetTime <= 0)
                {
                    var speedChange = targetTime * motorParameters.Acceleration * Math.Sign(positionDifference);
                    targetSpeed = initialSpeed + speedChange;
                }
                else
                {
                    targetSpeed = CalculateTargetSpeedForDuration(initialSpeed, targetTime, positionDifference, motorParameters);
                }
            }

            // TimeSpent is the model's duration for this speed change and distance, which
            // DecideWhetherCalculationFailed checks against targetTime. ActualEndPos is where
            // CalculateMotorDistance puts the motor after targetTime.
            var actualDuration = CalculateMotorDurationForSegment(initialSpeed, targetSpeed, positionDifference, motorParameters);
            result.InitialSpeed = initialSpeed;
            result.TimeSpent = actualDuration;
            result.TargetSpeed = targetSpeed;
            result.StartPos = startPosition;
            result.EndPos = endPosition;

            var actualDistance = CalculateMotorDistance(initialSpeed, targetSpeed, targetTime, motorParameters);
            result.ActualEndPos = startPosition + actualDistance;
            return result;
        }
        /// <summary>
        /// Segment time is the wavelength distance over the scan speed, e.g. 500 → 501 nm at 200
        /// nm/s gives 0.005. If DecideWhetherCalculationFailed rejects a segment, one more round
        /// uses its adjusted time, and a second rejection aborts with a message. Every point must
        /// contain every motor key of the first point. Fewer than three points cannot succeed,
        /// because the forward pass needs two segments.
        /// </summary>
        private Tuple<string, List<Dictionary<int, MotorOneStepData>>> CalculateSpeeds(List<WavelengthCalculationResult> calcResults, SmoothWavelengthSetterParams settings)
        {
            var stepsInfos = new List<Dictionary<int, MotorOneStepData>>();

            var motorIndexes = calcResults.First().MotorPositions.Select(x => x.Key).ToList();

            for (int i = 0; i < calcResults.Count - 1; i++)
            {
                var isForStartPoint = i == 0;
                var fromPos = calcResults[i];
                var toPos = calcResults[i + 1];

                var calculatedStepTime = Math.Abs(fromPos.Output - toPos.Output) / settings.NanometersPerSeconds;
                var stepInfo = new Dictionary<int, MotorOneStepData>();
                var adjustedStepTime = calculatedStepTime;
                for (int msgTimes = 0; msgTimes < 2; msgTimes++)
                {
                    var isSecondMessageRound = msgTimes == 1;

                    foreach (var motorIndex in motorIndexes)
                    {
                        // Converts target positions to steps, so this motor's positions and
                        // distances are worked out in steps from here on.
                        int posInSteps = this.Injected.ConvertPositionToStepsIfInUnits(motorIndex, toPos.MotorPositions[motorIndex]);
                        var parameters = Injected.PhysicalMotorParameters[motorIndex];
                        

                        // For the first segment, the previous state is only the start point's step
                        // position with default speeds. Later segments chain from this motor's
                        // previous result, taken before any boundary pass.
                        MotorOneStepData previousStepData;
                        if (isForStartPoint)
                        {
                            previousStepData = new MotorOneStepData
                            {
                                ActualEndPos = this.Injected.ConvertPositionToStepsIfInUnits(motorIndex, fromPos.MotorPositions[motorIndex])
                            };
                        }
                        else
                        {
                            previousStepData = stepsInfos[i - 1][motorIndex];
                        }

                        var stepData = CalculateSegmentInfoForMotor(previousStepData, posInSteps, adjustedStepTime, parameters, isForStartPoint);
                        stepInfo[motorIndex] = stepData;
                    }

                    var decideSegmentFailReslt = DecideWhetherCalculationFailed(stepInfo, adjustedStepTime, settings, isSecondMessageRound);
                    if (decideSegmentFailReslt.ShouldAbortCalculations)
                    {
                        var msg = GenerateErrorMessage(decideSegmentFailReslt, fromPos.Output, toPos.Output);
                        return Tuple.Create<string, List<Dictionary<int, MotorOneStepData>>>(msg, null);
                    }

                    // Setting the counter to 100 ends the round loop, so a passing first round
                    // needs no second round.
                    if (decideSegmentFailReslt.CanContinueWithNextSegment)
                        msgTimes = 100;
                    if (decideSegmentFailReslt.NeedsSecondRound)
                        adjustedStepTime = decideSegmentFailReslt.AdjustedTimeForSecondRound;
                }
                stepsInfos.Add(stepInfo);
            }

            // Speed continuity and stopping at both ends are imposed only after all segments are
            // planned.
            var modificationFailed = !ModifyMotorSpeedsAndTimingToMeetBoundaryConditions(stepsInfos);
            if (modificationFailed)
            {
                return Tuple.Create<string, List<Dictionary<int, MotorOneStepData>>>("Failed on boundary conditions.", null);
            }

            return Tuple.Create(string.Empty, stepsInfos);
        }

        /// <summary>
        /// DecideWhetherCalculationFailed sets exactly one of the three flags. It fills both motor
        /// lists in every case so the error text can name the motors.
        /// </summary>
        internal class DecideSegmentFailedResult
        {
            internal bool CanContinueWithNextSegment { get; set; }
            internal bool ShouldAbortCalculations { get; set; }
            internal bool NeedsSecondRound { get; set; }
            internal double AdjustedTimeForSecondRound { get; set; }
            internal List<int> FailedMotorsByPosition { get; } = new List<int>();
            internal List<int> FailedMotorsByTime { get; } = new List<int>();
        }

        /// <summary>
        /// Lists the segment's wavelengths and then one section for each non-empty failure list,
        /// using motor names from Injected.
        /// </summary>
        private string GenerateErrorMessage(DecideSegmentFailedResult result, double fromWavelength, double toWavelength)
        {
            string message = "Failed in segment " + fromWavelength.ToNiceString(6) + " -> " + toWavelength.ToNiceString(6) + " nm:";

            if (result.FailedMotorsByPosition.Count > 0)
            {
                message = message + " position difference too big for motors: " + string.Join(", ", result.FailedMotorsByPosition.Select(x => Injected.GetMotorNameFromIndex(x))) + ";";
            }
            if (result.FailedMotorsByTime.Count > 0)
            {
                message = message + " segment duration difference too big for motors: " + string.Join(", ", result.FailedMotorsByTime.Select(x => Injected.GetMotorNameFromIndex(x))) + ";";
            }

            return message;
        }

        /// <summary>
        /// The time check is relative, against 1 + MaxMotorTimingError; with targetTime 0, any
        /// non-zero TimeSpent fails. The position check compares each motor's Errror magnitude with
        /// MaxMotorPositionError. A first-round failure asks CalculateAdjustedSegmentTime for a new
        /// duration. A second-round failure, or a NaN duration, aborts.
        /// </summary>
        private DecideSegmentFailedResult DecideWhetherCalculationFailed(Dictionary<int, 
            MotorOneStepData> stepInfo, double targetTime, SmoothWavelengthSetterParams settings, bool isSecondRound)
        {
            var relativeTimingError = stepInfo.Select(x => Tuple.Create(x.Key, Math.Abs(targetTime - x.Value.TimeSpent))).ToList().Select(x => Tuple.Create(x.Item1, x.Item2 / targetTime)).ToList();
            var failedByTime = relativeTimingError.Select(x => Tuple.Create(x.Item1, x.Item2 > 1 + MaxMotorTimingError)).ToList();

            var maxStepDifference = settings.MaxMotorPositionError;
            var failedByDistance = stepInfo.Select(x => Tuple.Create(x.Key, Math.Abs(x.Value.Errror) > maxStepDifference)).ToList();
            bool anyFailedByTime = failedByTime.Any(x => x.Item2 == true);
            bool anyFailedByStep = failedByDistance.Any(x => x.Item2 == true);
            var shouldFail = anyFailedByTime || anyFailedByStep;

            var result = new DecideSegmentFailedResult();
            result.FailedMotorsByTime.AddRange(failedByTime.Where(x => x.Item2 == true).Select(x => x.Item1));
            result.FailedMotorsByPosition.AddRange(failedByDistance.Where(x => x.Item2 == true).Select(x => x.Item1));

            if (shouldFail)
            {
                if (isSecondRound)
                {
                    result.ShouldAbortCalculations = true;
                    return result;
                }
                var adjustTargetTime = CalculateAdjustedSegmentTime(stepInfo, targetTime, settings);
                if (double.IsNaN(adjustTargetTime))
                {
                    result.ShouldAbortCalculations = true;
                    return result;
                }
                
                result.NeedsSecondRound = true;
                result.AdjustedTimeForSecondRound = adjustTargetTime;
                return result;
            }

            result.CanContinueWithNextSegment = true;
            return result;
        }

        /// <summary>
        /// Returns the TimeSpent of the motor furthest from targetTime, provided the gap is at most
        /// targetTime × MaxSpeedError. Example: target 0.1 with times 0.1 and 0.13 and
        /// MaxSpeedError 0.5 gives a gap of 0.03 ≤ 0.05, so 0.13 is returned; with 0.2 the limit is
        /// 0.02 and the result is NaN. Ties go to the first motor, and Values.ToList keeps the
        /// index aligned with the errors.
        /// </summary>
        private double CalculateAdjustedSegmentTime(Dictionary<int, MotorOneStepData> stepInfo, double targetTime, SmoothWavelengthSetterParams settings)
        {
            var relativeTimeErrors = stepInfo.Values.Select(x => x.TimeSpent - targetTime).ToList();
            var maxTimeDiff = relativeTimeErrors.OrderByDescending(x => Math.Abs(x)).First();
            var adjustedSpeed = targetTime * settings.MaxSpeedError;
            if (Math.Abs(maxTimeDiff) > adjustedSpeed)
            {
                return double.NaN;
            }
            var indexOfErrored = relativeTimeErrors.IndexOf(maxTimeDiff);
            return stepInfo.Values.ToList()[indexOfErrored].TimeSpent;
        }

        /// <summary>
        /// True means both boundary passes succeeded.
        /// </summary>
        private bool ModifyMotorSpeedsAndTimingToMeetBoundaryConditions(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            return ModifyMotorSpeedsAndTimingToMeetBoundaryConditionsNew(stepsInfos);
        }

        /// <summary>
        /// Distance over duration, clamped into [MinVelocity, MaxVelocity] with its sign kept. A
        /// zero distance gives 0. A zero duration with a non-zero distance gives infinity, which
        /// clamps to ±MaxVelocity.
        /// </summary>
        private double CalculateTargetSpeedForDurationConstantSpeed(double targetDuration, double positionDiff, PhysicalMotorParameters motorParameters)
        {
            var v1 = positionDiff / targetDuration;
            if (Math.Abs(v1) < motorParameters.MinVelocity)
                return motorParameters.MinVelocity * Math.Sign(v1);
            if (Math.Abs(v1) > motorParameters.MaxVelocity)
                return motorParameters.MaxVelocity * Math.Sign(v1);
            return v1;
        }


        /// <summary>
        /// Models a ramp at ±a for a time τ, then cruising at the returned speed until t, and
        /// solves the quadratic in τ so that the distance equals diff. When diff equals t·v
        /// exactly, ss becomes 1 and the result is v. Example with v 100, t 0.5, diff 60 and a
        /// 1000: ss = 1, x ≈ 479.58, result ≈ 120.42. A NaN root means even ramping for the whole
        /// time falls short, so v ± a·t is returned.
        /// </summary>
        private double CalculateTargetSpeedForDuration(double v, double t, double diff, PhysicalMotorParameters motorParameters)
        {
            var a = motorParameters.Acceleration;
            var ss = Math.Sign(diff - t * v);
            if (ss == 0) ss = 1;
            var sign = ss * a;
            var v1 = v + a * t;
            var v2 = v - a * t;
            var x =  Math.Sqrt(sign * (-2 * diff + sign * t * t + 2 * t * v));
            if (double.IsNaN(x))
            {
                if (ss != 1)
                {
                    return v2;
                }
                return v1;
            }
            return sign * t + v - x*ss;
        }
    }
}
