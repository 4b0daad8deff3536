/*
 * Reports cover, shutter and supply-voltage state for a Topas3 board reached through a TopasUSB
 * object obtained in Connect. It reacts to status messages pushed on the board's interrupt pipe
 * instead of polling. Status messages become interlock, shutter-state and hardware-error
 * notifications. The first pipe or shutter-command exception becomes a hardware error, after which
 * ignoreTimer suppresses further exception reports. Shutter commands are serialized by
 * OpenCloseLock, spaced at least 200 ms apart, and skipped when no board was obtained.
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
    class Topas3BoardV1ShutterInterlockService : ShutterInterlockHardwareHelperBase
    {
        /// <summary>
        /// Null until Connect runs; if GetBoard returns null it stays null, and OpenCloseShutter
        /// then does nothing.
        /// </summary>
        TopasUSB Board { get; set; }
        Func<TopasUSB> GetBoard { get; }

        /// <summary>
        /// Once set by HandleUnmanagedFailure or Dispose, further exceptions are not reported.
        /// </summary>
        bool ignoreTimer;
        int Fail24Counter;
        DateTime LastShutterChangeUTC = DateTime.UtcNow.AddMinutes(-1);

        object OpenCloseLock { get; } = new object();

        public Topas3BoardV1ShutterInterlockService(Func<TopasUSB> board)
        {
            GetBoard = board;
        }

        public Topas3BoardV1ShutterInterlockService()
        {
        }

        public override void Connect()
        {
            Board = GetBoard.Invoke();
            if (Board != null)
            {
                // Both subscriptions go into the base class's StuffToDispose list so they can be
                // released along with the service.
                StuffToDispose.Add(Board.InterruptPipeMessageReceived.Subscribe(BoardStatusReceived));
                StuffToDispose.Add(Board.InterruptPipeExceptionOccured.Subscribe(BoardStatusExceptionOccured));
            }
        }

        /// <summary>
        /// Consecutive status messages with Voltage_24 below 20 needed before a 24 V error is
        /// raised; how long this takes depends on how often the board sends status.
        /// </summary>
        double Fail24VAfterCounts { get => 80; }

        /// <summary>
        /// The first non-null exception sets ignoreTimer and raises a hardware error carrying that
        /// exception; later ones are dropped. An empty methodName leaves the "when calling method"
        /// part out of the message.
        /// </summary>
        void HandleUnmanagedFailure(Exception ex, [CallerMemberName] string methodName = null)
        {
            if (ex == null || ignoreTimer)
                return;

            ignoreTimer = true;
            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(
                "Topas3 hardware error " + (string.IsNullOrEmpty(methodName) ? "" : "when calling method " + methodName),
                true, ex));
        }

        int ErrorsInRow { get; set; }

        void BoardStatusExceptionOccured(Exception ex)
        {
            // Passes an empty method name, so pipe errors produce a message that names no method.
            HandleUnmanagedFailure(ex, "");
        }

        void BoardStatusReceived(TopasUSB.BoardStatus s)
        {
            // With the cover open, the shutter is always reported as closed.
            if (s.CoverOpened)
                s.ShutterOpened = false;

            InterlockStateChangeSub.OnNext(s.CoverOpened);
            ShutterStateChangedSub.OnNext(s.ShutterOpened);

            // Voltage_24 below 20 must persist for 80 messages in a row; a single message at 20 or
            // above resets the count.
            if (s.Voltage_24 < 20)
            {
                Fail24Counter++;
                if (Fail24Counter >= Fail24VAfterCounts)
                {
                    HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas motors board: 24 V failure.", true));
                    Fail24Counter = 0;
                }
            }
            else
            {
                Fail24Counter = 0;
            }
            // A 5 V reading below 3 is reported on every status message that shows it.
            if (s.Voltage_5 < 3)
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas motors board: 5 V failure.", true));
            }

        }

        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (disposedValue) return;
            if (disposeManagedResourcesAlso)
            {
                // This class has no timer to stop; the flag only silences HandleUnmanagedFailure.
                ignoreTimer = true;
            }
            base.Dispose(disposeManagedResourcesAlso);
        }

        public override void OpenCloseShutter(int shutterIndex, bool open)
        {
            if (shutterIndex != 0)
            {
                throw new ArgumentOutOfRangeException("shutterIndex = " + shutterIndex);
            }

            // Without a board the command is dropped without raising an error.
            if (Board == null) return;

            lock (OpenCloseLock)
            {
                try
                {
                    // Topas is openened and closed way too fast. Some mechanical behavior (like holding the defusers motors too long) are trigered by actual mechanical movement of the shutter.

                    var ts = (int)(DateTime.UtcNow - LastShutterChangeUTC).TotalMilliseconds;
                    // Same 200 ms spacing as the V0 service: a change 50 ms after the previous one
                    // sleeps 150 ms, and a negative gap skips the wait.
                    if (ts < 200 && ts >= 0)
                        Thread.Sleep(200 - ts);

                    LastShutterChangeUTC = DateTime.UtcNow;

                    try
                    {
                        if (open)
                            Board.OpenShutter();

                        if (!open)
                            Board.CloseShutter();
                    }
                    catch (Exception ex)
                    {
                        // Board exceptions are reported once through HandleUnmanagedFailure; the
                        // outer catch only logs exceptions from the timing code.
                        HandleUnmanagedFailure(ex);
                    }
                }
                catch (Exception ex)
                {
                    exceptionLogger.logException(ex);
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
