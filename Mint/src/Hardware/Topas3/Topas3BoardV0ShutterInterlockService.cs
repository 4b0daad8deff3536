/*
 * Polls one Topas3 board's status through Topas3UnmanagedCalls on a 50 ms timer started by
 * Connect. It turns the status flags into cover-interlock, shutter-state and hardware-error
 * notifications on the base class subjects. Shutter commands go through the same native wrapper,
 * serialized by OpenCloseLock and spaced at least 200 ms apart. The first reported native failure
 * sets ignoreTimer, which stops further polling and further failure reports; Dispose sets the same
 * flag before releasing the timer. Only shutter index 0 is accepted, and holding-power and
 * position-sensor settings are ignored.
 */
using System;
using System.Threading;
using Serilog;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using IxteTo;
using Utils;
using Mint.Configuration;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Combines shutter controll / interlock service for the Topas4 board: shutter and cover.
    /// Asynchronously monitors CoverOpen and sends events.
    /// </summary>
    class Topas3BoardV0ShutterInterlockService : ShutterInterlockHardwareHelperBase
    {
        /// <summary>
        /// Passed to every native call and used to pick the per-board lock in Topas3UnmanagedCalls;
        /// it stays 0 when the parameterless constructor is used.
        /// </summary>
        byte BoardIndex;
        /// <summary>
        /// Once true, PollBoardsTimerCallback returns at once and HandleUnmanagedFailure reports
        /// nothing. Only HandleUnmanagedFailure and Dispose set it, and nothing in this class
        /// clears it.
        /// </summary>
        bool ignoreTimer;
        System.Threading.Timer PollBoardsTimer;
        /// <summary>
        /// Counts consecutive polls that carry the 24 V failure flag; it is reset by any poll
        /// without the flag and after each report.
        /// </summary>
        int Fail24Counter;
        /// <summary>
        /// Starts a minute in the past so the first shutter command never waits on the 200 ms
        /// spacing in OpenCloseShutter.
        /// </summary>
        DateTime LastShutterChangeUTC = DateTime.UtcNow.AddMinutes(-1);

        object OpenCloseLock { get; } = new object();

        public Topas3BoardV0ShutterInterlockService(byte boardIndex)
        {
            BoardIndex = boardIndex;
        }

        public Topas3BoardV0ShutterInterlockService()
        {
        }

        public override void Connect()
        {
            // Due time 0 and period 50 ms: the first poll runs right away on a thread-pool thread,
            // then every 50 ms. Callbacks can overlap if a status read takes longer than the
            // period.
            PollBoardsTimer = new System.Threading.Timer(PollBoardsTimerCallback, null, 0, 50);
        }

        /// <summary>
        /// At the 50 ms polling period, 80 consecutive flagged polls is about 4 seconds of
        /// sustained 24 V failure before an error is raised.
        /// </summary>
        double Fail24VAfterCounts { get => 80; }

        void PollBoardsTimerCallback(object state)
        {
            if (ignoreTimer)
                return;

            ShutterInterlockReadValuesFromBoardsAndNotify();
        }

        /// <summary>
        /// Status 0 means success and is ignored. The first non-zero code sets ignoreTimer before
        /// publishing the translated error, so it is reported once and polling stops.
        /// CallerMemberName supplies the calling method's name for the message.
        /// </summary>
        void HandleUnmanagedFailure(uint errorCode, [CallerMemberName] string methodName = null)
        {
            if (errorCode == 0 || ignoreTimer)
                return;

            ignoreTimer = true;
            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 hardware error when calling method " + methodName + ", description: "
                + Topas3UnmanagedCalls.ErrorCodeToMessage(errorCode), true));
        }

        /// <summary>
        /// Consecutive failed status reads; a successful read resets it to 0.
        /// </summary>
        int ErrorsInRow { get; set; }

        void ShutterInterlockReadValuesFromBoardsAndNotify()
        {
            byte statusFlags = 0;
            bool failed = true;
            try
            {
                uint result = Topas3UnmanagedCalls.GetBoardStatus(BoardIndex, ref statusFlags);
                ErrorsInRow = result == 0 ? 0 : ErrorsInRow + 1;
                if (result == 0 && ErrorsInRow > 0 && ErrorsInRow <= 2)
                {
                    Log.Warning("Recovered from failed board status reading. Failures in a row: " + ErrorsInRow);
                }

                failed = result != 0;
                // Only the third consecutive non-zero status (ErrorsInRow = 3) reaches
                // HandleUnmanagedFailure. The first two failures only skip the current poll
                // through failed.
                if (ErrorsInRow > 2)
                {
                    HandleUnmanagedFailure(result);
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and reported under the pseudo-code, which
                // HandleUnmanagedFailure treats like any non-zero status, so a single exception
                // stops polling.
                exceptionLogger.logException(ex);
                HandleUnmanagedFailure(Topas3UnmanagedCalls.UnManagedExceptionPseudoCode);
                failed = true;
            }

            if (failed)
                return;


            // Clear shutter opened flags if cover is opened.
            var flags = (BoardStatusEnum)statusFlags;
            // When the cover is open, the IsOpenedSensors bits are cleared before the shutter flag
            // is read.
            if (flags.HasFlag(BoardStatusEnum.CoverOpen))
                flags &= ~BoardStatusEnum.IsOpenedSensors;
            // Interlock and shutter state are published on every successful poll, not only when
            // they change.
            InterlockStateChangeSub.OnNext(flags.HasFlag(BoardStatusEnum.CoverOpen));

            ShutterStateChangedSub.OnNext(flags.HasFlag(BoardStatusEnum.ShutterOpened));

            if (flags.HasFlag(BoardStatusEnum.Failure_24Volts))
            {
                Fail24Counter++;
                if (Fail24Counter >= Fail24VAfterCounts)
                {
                    HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 motors board: 24 V failure.", true));
                    Fail24Counter = 0;
                }
            }
            else
            {
                Fail24Counter = 0;
            }
            // Unlike the 24 V case, 5 V failure, overcurrent and empty flash are reported on every
            // poll that carries the flag, up to once every 50 ms.
            if (flags.HasFlag(BoardStatusEnum.Failure_5Volts))
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 motors board: 5 V failure.", true));
            }
            if (flags.HasFlag(BoardStatusEnum.Overcurrent))
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 motors board: Overcurrent", true));
            }
            if (flags.HasFlag(BoardStatusEnum.FlashEmpty))
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 motors board: Flash empty", true));
            }
        }

        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (disposedValue) return;
            if (disposeManagedResourcesAlso)
            {
                // Set before the timer is disposed so that a callback already queued on the thread
                // pool returns without touching the board.
                ignoreTimer = true;
                PollBoardsTimer?.Dispose();
            }
            base.Dispose(disposeManagedResourcesAlso);
        }

        public override void OpenCloseShutter(int shutterIndex, bool open)
        {
            if (shutterIndex != 0)
            {
                throw new ArgumentOutOfRangeException("shutterIndex = " + shutterIndex);
            }

            // Serializes shutter commands on this service, so the 200 ms spacing below is measured
            // between consecutive commands.
            lock (OpenCloseLock)
            {
                try
                {
                    // Topas is openened and closed way too fast. Some mechanical behavior (like holding the defusers motors too long) are trigered by actual mechanical movement of the shutter.

                    var ts = (int)(DateTime.UtcNow - LastShutterChangeUTC).TotalMilliseconds;
                    // Enforces at least 200 ms between shutter changes: if the last change was 50
                    // ms ago, the call sleeps 150 ms while holding the lock. A negative gap,
                    // caused by the system clock moving back, skips the wait.
                    if (ts < 200 && ts >= 0)
                        Thread.Sleep(200 - ts);

                    LastShutterChangeUTC = DateTime.UtcNow;

                    uint error;
                    {
                        // The native function takes a close flag, hence the negation; a non-zero
                        // status goes to HandleUnmanagedFailure.
                        error = Topas3UnmanagedCalls.OpenShutter(BoardIndex, !open);
                        HandleUnmanagedFailure(error);
                    }
                }
                catch (Exception ex)
                {
                    exceptionLogger.logException(ex);
                    HandleUnmanagedFailure(Topas3UnmanagedCalls.UnManagedExceptionPseudoCode);
                }
            }
        }

        /// <summary>
        /// Not applicable.
        /// </summary>
        public override void SetHoldingPower(int shutterIndex, int holdingPowerPercent)
        {
        }

        /// <summary>
        /// Not applicable.
        /// </summary>
        public override void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor)
        {

        }
    }

}
