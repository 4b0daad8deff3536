/*
 * Polls the Ethernet motor boards on a timer for the interlock state and the shutter readings. It
 * maps each board's shutters onto one flat shutter index and publishes the interlock flag, the
 * state of shutter 0 and the full indexed list through the base class's subjects. Connect must run
 * before the other calls, because it fixes the board list that Poll and Resolve share. Callers
 * record commanded states and sensor flags in concurrent maps, which the timer thread reads when
 * it decides whether a shutter counts as open.
 */
using Mint.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// Shutters and interlock of the Ethernet motor boards. Each board drives up to four shutters; board n
    /// (in index order, from 0) owns shutter indexes 10n..10n+3. The interlock counts as open when any board
    /// reports it open. States are polled every 50 ms and published on every poll.
    /// </summary>
    public class EthV0ShutterInterlockService : ShutterInterlockHardwareHelperBase
    {
        private Func<Dictionary<int, EthTopasBoard>> GetBoards { get; }
        private List<EthTopasBoard> Boards { get; set; } = new List<EthTopasBoard>();
        /// <summary>
        /// Written by callers of SetHasPositionSensor and read on the timer thread, hence a
        /// concurrent map keyed by flat shutter index.
        /// </summary>
        private ConcurrentDictionary<int, bool> HasPositionSensor { get; } = new ConcurrentDictionary<int, bool>();
        private ConcurrentDictionary<int, bool> Commanded { get; } = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Replaced as a whole after each successful poll and never changed in place, so a reader
        /// sees either the previous set or the new complete set.
        /// </summary>
        private Dictionary<int, double> LastReadings { get; set; } = new Dictionary<int, double>();
        private Timer PollTimer;
        /// <summary>
        /// Set to 1 while a poll runs. Poll sets it with Interlocked.Exchange, so timer callbacks
        /// that overlap a slow poll return at once.
        /// </summary>
        private int isPolling;
        /// <summary>
        /// Set by Dispose so that callbacks already queued on the pool return without touching the
        /// boards.
        /// </summary>
        private bool ignoreTimer;

        public EthV0ShutterInterlockService(Func<Dictionary<int, EthTopasBoard>> getBoards)
        {
            GetBoards = getBoards;
        }

        public override void Connect()
        {
            // The position in the list, not the dictionary key, fixes each board's index range:
            // keys 2 and 5 become boards 0 and 1.
            Boards = GetBoards().OrderBy(d => d.Key).Select(d => d.Value).ToList();
            PollTimer = new Timer(d => Poll(), null, 0, 50);
        }

        private void Poll()
        {
            if (ignoreTimer || Interlocked.Exchange(ref isPolling, 1) == 1)
            {
                return;
            }
            try
            {
                bool interlockOpen = false;
                var readings = new Dictionary<int, double>();
                for (int b = 0; b < Boards.Count; b++)
                {
                    interlockOpen |= Boards[b].GetInterlockStatus() == EthTopasBoardInterlockStatus.Opened;
                    foreach (var s in Boards[b].GetShuttersStatus().All)
                    {
                        readings[b * MixedHardwareShuttersService.NumberOfShuttersPerBoard + s.Key] = s.Value;
                    }
                }
                // Reached only when every board answered. A throw from any board skips all
                // publishing except the error and leaves the previous readings in place.
                LastReadings = readings;
                var states = readings.Select(d => new IndexedShutterState { Index = d.Key, IsShutterOpen = IsOpen(d.Key, d.Value) }).ToList();
                InterlockStateChangeSub.OnNext(interlockOpen);
                // False when there is no board 0 or when its shutter 0 was not reported.
                ShutterStateChangedSub.OnNext(states.Any(d => d.Index == 0 && d.IsShutterOpen));
                ShuttersStateChangedSub.OnNext(states);
            }
            catch (Exception ex)
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Ethernet board shutter state read failed", false, ex));
            }
            finally
            {
                isPolling = 0;
            }
        }

        /// <summary>
        /// A shutter with a position sensor is open by its reading; one without, by the last command.
        /// </summary>
        private bool IsOpen(int index, double reading)
        {
            if (HasPositionSensor.TryGetValue(index, out bool sensor) && sensor)
            {
                return reading > 0.5;
            }
            // Without the sensor flag, the last command wins over the reading, and with no command
            // yet the reading decides. Example: no sensor, commanded open and a reading of 0 gives
            // open.
            return Commanded.TryGetValue(index, out bool open) ? open : reading > 0.5;
        }

        /// <summary>
        /// True when the last poll read every shutter fully closed (reading 0), whatever was commanded.
        /// </summary>
        public bool AreAllShuttersStrictlyClosed()
        {
            var readings = LastReadings;
            // An empty set, before the first successful poll or with no boards, counts as not
            // closed.
            return readings.Count > 0 && readings.Values.All(d => d == 0);
        }

        private Tuple<EthTopasBoard, int> Resolve(int shutterIndex)
        {
            int board = shutterIndex / MixedHardwareShuttersService.NumberOfShuttersPerBoard;
            int shutter = shutterIndex % MixedHardwareShuttersService.NumberOfShuttersPerBoard;
            // With ten shutters per board, index 13 resolves to board 1, shutter 3. Index 14 gives
            // shutter 4 and is rejected, as is any board past the end of the list.
            if (board >= Boards.Count || shutter > 3)
            {
                throw new ArgumentOutOfRangeException("shutterIndex = " + shutterIndex);
            }
            return Tuple.Create(Boards[board], shutter);
        }

        public override void OpenCloseShutter(int shutterIndex, bool open)
        {
            var target = Resolve(shutterIndex);
            target.Item1.SetShutter(target.Item2, open);
            // Recorded only after SetShutter returns, so a throw from the board leaves the
            // previous command in force for IsOpen.
            Commanded[shutterIndex] = open;
        }

        public override void SetHoldingPower(int shutterIndex, int holdingPowerPercent)
        {
            var target = Resolve(shutterIndex);
            target.Item1.SetShutterHoldingPower(target.Item2, holdingPowerPercent);
        }

        public override void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor)
        {
            HasPositionSensor[shutterIndex] = hasPositionSensor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposedValue)
            {
                return;
            }
            if (disposing)
            {
                ignoreTimer = true;
                PollTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
