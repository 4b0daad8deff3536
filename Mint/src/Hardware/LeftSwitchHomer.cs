/*
 * Homes a motor against its left limit switch through an ILeftSwitchHomerInputs object, reading
 * positions and switch states from it and sending moves and speed changes to it. HomeAsync runs
 * the sequence in order: step off the switch if it is already pressed, make a fast first pass
 * toward the switch with latching on, move back out a bounded distance, make a slow second pass to
 * the switch, then move out by the zero offset and call that point 0, optionally followed by a
 * return to a requested position. Before each pass the board's position counter is preset with
 * SetPositionNoMovement and the motor is sent toward 0, so steps travelled come from differences
 * against the preset value. The move helpers poll the board with timeouts and turn a cancellation
 * into TaskCanceledException and a failed wait into MotorHomingException.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Mint.Hardware
{
    internal class LeftSwitchHomer
    {
        /// <summary>
        /// Board access used by HomeAsync and every helper; it is assigned only by the constructor
        /// that takes inputs.
        /// </summary>
        ILeftSwitchHomerInputs Master { get; }
        public LeftSwitchHomer(ILeftSwitchHomerInputs inputs)
        {
            Master = inputs;
        }
        public LeftSwitchHomer()
        {
        }
        /// <summary>
        /// Caps the move out of the switch before the second pass: an offset of 25000 becomes 20000
        /// steps, while 15000 stays 15000.
        /// </summary>
        private int VeryBigZeroOffsetMaxToMoveAway { get { return  20000; } }
        /// <summary>
        /// fast procedure:
        /// 1. We wish we would be close to end already
        /// 2. Move away as much as possible.
        /// 3. Return slowly to left most
        /// Returns the reset difference between first and second pass. Should be positive.
        /// </summary>
        public async Task<int> HomeAsync(CancellationToken cancellationToken, int motorIndex, 
            int zeroOffsetMicroStep, int maximalPosition,
            int maxMsForFullRangeTravel, int? positionToReturn = null)
        {
            // Lets the board react to the left switch again so the passes below can detect it; the
            // starting position is kept for the resetDiff calculation.
            Master.SetLeftSwitchNoIgnore(motorIndex);
            int positionBeforeReset = Master.GetActualPosition(motorIndex);
            Serilog.Log.Debug("position before reset: " + positionBeforeReset.ToString());
            // If the switch already reads pressed, the motor steps off it first, so the first pass
            // begins with the switch released.
            await MoveAwayFromLeftSwitchIfPressed(cancellationToken, motorIndex, zeroOffsetMicroStep, maximalPosition, positionBeforeReset);

            // The first-pass budget is twice the travel range plus offset: maximalPosition 131070
            // and offset 1000 give 264140, which is also the value the counter is preset to before
            // that pass.
            uint maxStepsToMove = (uint)(2  * (maximalPosition + zeroOffsetMicroStep));
            await MoveToSwitchFirstPass(cancellationToken, motorIndex, maxStepsToMove, maxMsForFullRangeTravel);

            // The first pass presets the counter to maxStepsToMove, so this is the counter value
            // at which that pass started.
            int positionBeforeMovingToSwitchFirstPass = (int)maxStepsToMove;
            int maxStepsToMoveInSecondPass = 10000;
            // A latched position reported by the board is used as it stands; without one, the
            // steps moved are the preset start minus the position where the motor stopped.
            int? maybeLatchedPosition = Master.GetLatchedPosition(motorIndex);
            int stepsMovedInFirstPass = maybeLatchedPosition.HasValue ? 
                    maybeLatchedPosition.Value : 
                    positionBeforeMovingToSwitchFirstPass - Master.GetActualPosition(motorIndex);
            
            Serilog.Log.Debug("latched has pos " + maybeLatchedPosition.HasValue.ToString() + " " + (maybeLatchedPosition.HasValue ? maybeLatchedPosition.Value.ToString() : ""));

            bool hasVeryBigOffsetUsedDueToSafety = zeroOffsetMicroStep > VeryBigZeroOffsetMaxToMoveAway;
            int stepsToMoveFromSwitch = hasVeryBigOffsetUsedDueToSafety ? VeryBigZeroOffsetMaxToMoveAway : zeroOffsetMicroStep;
            // Keeps the preset plus the move-out distance within maximalPosition and never below
            // 0: maximalPosition 25000 with 20000 steps out gives 5000 instead of 10000.
            if (maxStepsToMoveInSecondPass + stepsToMoveFromSwitch > maximalPosition)
            {
                maxStepsToMoveInSecondPass = Math.Max(0, maximalPosition - stepsToMoveFromSwitch);
            }
            // Presets the counter to maxStepsToMoveInSecondPass and moves stepsToMoveFromSwitch
            // beyond it, failing if the switch still reads pressed afterwards.
            await MoveAwayFromSwitch(cancellationToken, motorIndex,
                maxStepsToMoveInSecondPass, stepsToMoveFromSwitch);
            
            // The distance of the slow pass is this value minus the position where it stops.
            int posBeforeSecondPass = Master.GetActualPosition(motorIndex);
            Master.SetLowSpeed(motorIndex);
            // The timeout is 10 s plus eight times the normal-speed time for the move-out
            // distance, since this pass runs at low speed: 8000 ms over 132070 steps gives 1211 ms
            // for 20000 steps, so 19688 ms.
            await MoveToSwitchSecondPass(cancellationToken, motorIndex, 
                10000 + 8 * CalculateMaxTimeForSomeSteps(stepsToMoveFromSwitch, zeroOffsetMicroStep, maximalPosition, maxMsForFullRangeTravel)
                );

            int stepsMovedInSecondPass = posBeforeSecondPass - Master.GetActualPosition(motorIndex);
            // resetDiff compares the distance actually travelled to the switch with the expected
            // one, positionBeforeReset plus offset. With a latch: start 264140 and latch 203000
            // give 61140 travelled; with positionBeforeReset 60000 and offset 1000 the result is
            // 140. Without a latch, the travel is the first-pass steps less the offset plus the
            // second-pass steps.
            int resetDiff = 0;
            if (maybeLatchedPosition.HasValue)
            {
                resetDiff = positionBeforeMovingToSwitchFirstPass - maybeLatchedPosition.Value - (positionBeforeReset + zeroOffsetMicroStep);
            }
            else
            {
                resetDiff = stepsMovedInFirstPass - zeroOffsetMicroStep + stepsMovedInSecondPass - (positionBeforeReset + zeroOffsetMicroStep);
            }
           
            // Normal speed is restored before the move to the real zero.
            Master.SetNormalSpeed(motorIndex);
            // Sets 0 at the switch, moves out by the offset and then sets that point as 0, so all
            // later positions count from the offset point.
            await MoveToRealZero(cancellationToken, motorIndex, zeroOffsetMicroStep, maxMsForFullRangeTravel);
            // Only runs when a position is given; the helper itself skips targets beyond
            // maximalPosition.
            if (positionToReturn != null)
            {
                await MoveToPositionBeforeResetIfApplicable(cancellationToken, motorIndex, maximalPosition, positionToReturn.Value, maxMsForFullRangeTravel);
            }
            return resetDiff;
            
        }

        /// <summary>
        /// Scales the full-range travel time by the share of the range: 8000 ms, 20000 steps and a
        /// range of 132070 give 1211 ms.
        /// </summary>
        private int CalculateMaxTimeForSomeSteps(int steps, int zeroOffsetMicroSteps, int maximalPosition, int fullRangeTravel)
        {
            return (int)(fullRangeTravel * (double)steps / (maximalPosition + zeroOffsetMicroSteps));
        }

        public async Task MoveToPositionBeforeResetIfApplicable(CancellationToken cancellationToken, int motorIndex, 
            int maximalPosition, int positionBeforeReset, int timeout)
        {
            // Targets above maximalPosition are skipped without error; arrival is accepted within
            // 2 steps either side of the target.
            if (positionBeforeReset <= maximalPosition)
            {
                Master.StartMovingToPosition(motorIndex, positionBeforeReset);
                bool success = true;
                success = await WaitTillMotorReachedPosition(cancellationToken, motorIndex, (int actualPos) => { return Math.Abs(actualPos - positionBeforeReset) < 3; }, timeout);
                ThrowIfCanceledOrFailed(cancellationToken, success, "Motor failed to return to position where it was before reset.");
            }
        }

        private async Task MoveToRealZero(CancellationToken cancellationToken, int motorIndex, int zeroOffsetMicroStep, int timeout)
        {
            // Calling the switch point 0 makes the offset an absolute target; the condition is >=,
            // so overshoot counts as arrival, and the position reached then becomes the new 0.
            Master.SetPositionNoMovement(motorIndex, 0);
            Master.StartMovingToPosition(motorIndex, zeroOffsetMicroStep);
            bool success = true;
            success = await WaitTillMotorReachedPosition(cancellationToken, motorIndex, (int actualPos) => { return actualPos >= zeroOffsetMicroStep; }, timeout);
            ThrowIfCanceledOrFailed(cancellationToken, success, "Motor failed to reach zero offset position after reset.");
            Master.SetPositionNoMovement(motorIndex, 0);
        }

        /// <summary>
        /// Returns the board's latched position, or fallback when the board reports none.
        /// </summary>
        private int GetLatchedPositionOrFallback(int motorIndex, int fallback)
        {
            int? latchedPosition = Master.GetLatchedPosition(motorIndex);
            if (!latchedPosition.HasValue)
            {
                latchedPosition = fallback;
            }
            return latchedPosition.Value;

        }

        /// <summary>
        /// Any position at or beyond the target counts as arrival.
        /// </summary>
        private async Task MoveToLatchedPosition(CancellationToken cancellationToken, int motorIndex, int latchedPosition, int timeout)
        {
            Master.StartMovingToPosition(motorIndex, latchedPosition);
            bool success = true;
            success = await WaitTillMotorReachedPosition(cancellationToken, motorIndex, (int actualPos) => { return actualPos >= latchedPosition; }, timeout);
            ThrowIfCanceledOrFailed(cancellationToken, success, "Motor failed to reach latched position.");
        }

        /// <summary>
        /// Cancellation is checked first, so a wait that was cancelled and also failed raises
        /// TaskCanceledException rather than the homing error.
        /// </summary>
        private void ThrowIfCanceledOrFailed(CancellationToken cancel, bool isSuccess, string errorOnFail)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            if (!isSuccess)
            {
                throw new MotorHomingException(errorOnFail);
            }
        }

        private async Task MoveAwayFromSwitch(CancellationToken cancellationToken, int motorIndex, int maxStepsToMoveInSecondPass, int zeroOffsetMicroStep)
        {
            // Presetting the counter turns the move out into an absolute target above a known
            // value; that target must be hit exactly within 20 s.
            Master.SetPositionNoMovement(motorIndex, maxStepsToMoveInSecondPass);
            int target = maxStepsToMoveInSecondPass + zeroOffsetMicroStep;
            Master.StartMovingToPosition(motorIndex, target);
            bool ok = await WaitTillMotorReachedPosition(cancellationToken, motorIndex,
                (int actualPos) => { return actualPos == target; }, 20000);
            // The switch is read only after a one-second pause, and its check runs before the move
            // result, so a still-pressed switch is the error reported when both fail.
            await Task.Delay(1000);
            ThrowIfCanceledOrFailed(cancellationToken, !Master.GetIsLeftSwitchPressed(motorIndex),
                    "Motor failed to move away from left switch after first pass (switch still pressed).");
            ThrowIfCanceledOrFailed(cancellationToken, ok,
                    "Motor failed to move away from left switch after first pass.");
        }

        private async Task MoveAwayFromLeftSwitchIfPressed(CancellationToken cancellationToken, int motorIndex, int zerOffsetMicroStep, int maximalMotorPosition, int positionBeforeReset)
        {
            bool switchPressed = Master.GetIsLeftSwitchPressed(motorIndex);
            bool ok = true;
            if (switchPressed)
            {
                // From 5000 with offset 1000 and maximum 131070 the target is 7056; a start near
                // the maximum is clipped to maximalMotorPosition.
                int tempTarget = Math.Min(positionBeforeReset + Math.Max(2056,zerOffsetMicroStep), maximalMotorPosition); // the 2056 is the amount of steps to get a segment of the panel moved... just a nice test value
                Master.StartMovingToPosition(motorIndex, tempTarget);
                // The motor must land exactly on the target within 9 s.
                ok = await WaitTillMotorReachedPosition(cancellationToken, motorIndex,
                        (int actualPos) => { return actualPos == tempTarget; }, 9000);
            }
            // When the switch was not pressed, ok stays true and only cancellation is checked
            // here.
            ThrowIfCanceledOrFailed(cancellationToken, ok,
                    "Motor failed to move away from left switch before reset procedure.");
        }
    
        private async Task MoveToSwitchSecondPass(CancellationToken cancellationToken, int motorIndex, 
            int timeoutInMilliseconds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }

            // using standard position
            Master.StartMovingToPosition(motorIndex, 0);
            // With checkLatch false, success means the live switch reads pressed.
            bool ok = await Home_WaitTillMotoMovementDone(cancellationToken, motorIndex, timeoutInMilliseconds, false);
            ThrowIfCanceledOrFailed(cancellationToken, ok, "Motor failed to reach left switch (second pass).");
        }
        private async Task MoveToSwitchFirstPass(CancellationToken cancellationToken, int motorIndex,
            uint maxStepsToMove, int timeout)
        {
            // Presetting the counter to the budget and aiming at 0 limits this pass to that many
            // steps; latching is switched on before the move starts, so it applies for the whole
            // pass.
            Master.SetPositionNoMovement(motorIndex, (int)maxStepsToMove);

            Master.SetLatchingOn(motorIndex);
            Master.StartMovingToPosition(motorIndex, 0);
            bool ok = await Home_WaitTillMotoMovementDone(cancellationToken, motorIndex, timeout, true);
            ThrowIfCanceledOrFailed(cancellationToken, ok, 
                        "Motor failed to reach left switch (first pass).");
        }
        /// <summary>
        /// Polls the position every 50 ms; the predicate is tested before cancellation and the
        /// timeout, so a motor already at its target returns true at once. Cancellation seen
        /// between polls and a timeout, which is logged, both return false; a cancellation during
        /// the delay instead throws TaskCanceledException.
        /// </summary>
        private async Task<bool> WaitTillMotorReachedPosition(CancellationToken cancellationToken, int motorIndex,
            Func<int, bool> stopIfTrue, int timeoutInMilliseconds)
        {
            DateTime startTime = DateTime.UtcNow;

            do
            {
                int actualPosition = Master.GetActualPosition(motorIndex);
                if (stopIfTrue.Invoke(actualPosition))
                {
                    return true;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                await Task.Delay(50, cancellationToken);

            } while (DateTime.UtcNow - startTime < TimeSpan.FromMilliseconds(timeoutInMilliseconds));

            Serilog.Log.Information("Motor {index} timed out while attempting to reach the position. Timeout: {timeout} ms.",
                motorIndex, timeoutInMilliseconds);

            return false;
        }
        // returns true on success to stop before left switch
        private async Task<bool> Home_WaitTillMotoMovementDone(CancellationToken cancellationToken, int motorIndex,
            int timeoutInMilliseconds, bool checkLatch)
        {
            // No check has succeeded yet, so a cancellation before one returns false.
            bool switchPressedOk = false;
            DateTime startTime = DateTime.UtcNow;
            int numIterations = 0;
            do
            {
                ++numIterations;

                if (cancellationToken.IsCancellationRequested)
                {
                    return switchPressedOk;
                }

                // The second pass (checkLatch false) watches the live switch; the first pass
                // watches the board's latch flag.
                if (!checkLatch && Master.GetIsLeftSwitchPressed(motorIndex))
                {
                    switchPressedOk = true;
                    return switchPressedOk;
                }

                if (checkLatch && Master.GetIsEndSwitchLatched(motorIndex))
                {
                    switchPressedOk = true;
                    return switchPressedOk;
                }

                // Reaching 0 means the step budget ran out; after 50 ms the switch or latch is
                // read once more, and if it is still unset the pass fails with a warning.
                if (Master.GetActualPosition(motorIndex) == 0)
                {
                    Thread.Sleep(50);
                    bool finalCheck = false;
                    if (checkLatch)
                    {
                        finalCheck = Master.GetIsEndSwitchLatched(motorIndex);
                    }
                    else
                    {
                        finalCheck = Master.GetIsLeftSwitchPressed(motorIndex);
                    }
                    if ( finalCheck )
                    {
                        switchPressedOk = true;
                    }
                    else
                    {
                        Serilog.Log.Warning("Homing procedure for motor {index} failed. Target position was reached without pressing the switch.", motorIndex);
                    }
                    return switchPressedOk;
                }

                // Polls every 30 ms; running past the timeout returns false without logging.
                await Task.Delay(30, cancellationToken);

            } while (DateTime.UtcNow - startTime < TimeSpan.FromMilliseconds(timeoutInMilliseconds));
            // timed out.
            return false;
        }
    }
}
