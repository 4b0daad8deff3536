/*
 * Simulates shutter and interlock hardware with twelve in-memory shutters and an interlock that
 * reads as closed. After Connect, a 50 ms timer publishes the interlock state, the open state of
 * the first shutter and the whole shutter list on every tick, whether or not anything changed.
 * OpenCloseShutter only flips the stored flag, which the next tick reports.
 */
using System;
using System.Collections.Generic;

namespace Mint.Hardware.Demo
{
    internal class DemoShutterHardware : ShutterInterlockHardwareHelperBase
    {
        private bool IsShutterOpen
        {
            get
            {
                // Reports the first list entry, which is the shutter with index 0.
                return this._Shutters[0].IsShutterOpen;
            }
        }
        private bool IsInterlockOpen
        {
            get
            {
                return false;
            }
        }

        List<global::Mint.Abstractions.IndexedShutterState> _Shutters { get; } = new List<global::Mint.Abstractions.IndexedShutterState>();

        public DemoShutterHardware()
        {
            for (int j = 0; j < 3; j++)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Indices are 0-3, 10-13 and 20-23: four per group, groups ten apart.
                    this._Shutters.Add(new global::Mint.Abstractions.IndexedShutterState() { Index = i + j * 10, IsShutterOpen = false });
                }
            }
        }
        public override void Connect()
        {
            this.PollBoardsTimer = new System.Threading.Timer(this.PollBoardsTimerCallback, null, 0, 50);
        }

        private System.Threading.Timer PollBoardsTimer;
        private bool ignoreTimer;

        private void PollBoardsTimerCallback(object state)
        {
            if (this.ignoreTimer)
            {
                return;
            }
            this.ReadValuesFromBoardsAndNotify();
        }

        private void ReadValuesFromBoardsAndNotify()
        {
            this.InterlockStateChangeSub.OnNext(this.IsInterlockOpen);
            this.ShutterStateChangedSub.OnNext(this.IsShutterOpen);
            // Passes the live list itself, so subscribers see later changes to its entries.
            this.ShuttersStateChangedSub.OnNext(this._Shutters);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposedValue)
                return;
            if (disposing)
            {
                // Closes shutters through the one-argument overload before the timer is stopped.
                this.OpenCloseShutter(false);
                this.ignoreTimer = true;
                this.PollBoardsTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void OpenCloseShutter(int shutterIndex, bool open)
        {
            // Unknown indices, such as 4 or 14, throw instead of being ignored.
            if (!this._Shutters.Exists(d => d.Index == shutterIndex))
                throw new ArgumentOutOfRangeException("shutterIndex = " + shutterIndex);
            // Opening is refused while the interlock is open; closing is always allowed.
            if (this.IsInterlockOpen && open)
            {
                return;
            }
            this._Shutters.Find(d => d.Index == shutterIndex).IsShutterOpen = open;
        }

        public override void SetHoldingPower(int shutterIndex, int holdingPowerPercent) { }

        public override void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor) { }
    }
}
