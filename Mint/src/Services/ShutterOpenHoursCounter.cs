/*
 * Accumulates how many hours the first shutter has been open, split by the optical output's
 * interaction, and keeps the totals on disk. Shutter events and output changes each update a
 * pending state and then call RefreshState. RefreshState compares the pending state with the last
 * applied one, credits elapsed open time to the interaction that was active, then applies the
 * pending state and saves. Disposing forces a closed state, so an open interval is credited before
 * the subscriptions are released.
 */
using Mint.Abstractions;
using Mint.Hardware;
using Mint.OpticalSystem;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Abstractions.Services.DataClasses;

namespace Mint.Services
{
    public class ShutterOpenHoursCounter : IDisposable
    {
        private IShutterOpenHoursCounterInputs Injected { get; }
        private ShutterOpenHours ShutterOpenHours { get; set; }
        private List<IDisposable> StuffToDispose = new List<IDisposable>();
        private OutputData PreviousOutputData { get; set; } = new OutputData();
        private OutputData NewOutputData { get; set; } = new OutputData();
        private readonly object disposeLock = new object();

        public ShutterOpenHoursCounter(IShutterOpenHoursCounterInputs injected)
        {
            Injected = injected;
            ShutterOpenHours = Injected.LoadFromDisk();
            // A stored reset time earlier than a fixed cutoff is replaced with the current time.
            if(ShutterOpenHours.LastResetTime.CompareTo(new DateTime(2020,08,01))<0)
            {
                ShutterOpenHours.LastResetTime = DateTime.Now;
            }
            // Both subscriptions are kept so that Dispose can release them.
            StuffToDispose.Add(ShutterService.ShutterStateChanged.Subscribe(ShutterStateChanged));
            StuffToDispose.Add(Injected.OutputPropertyChangedSub.Subscribe(OutputPropertyChanged));
        }
        private IShutterInterlockHardwareService ShutterService { get { return Injected.ShutterHardware; } }

        private void OutputPropertyChanged(OpticalSystemData data)
        {
            // Only a change of interaction matters; output updates that keep the same interaction
            // are ignored.
            if (!data.Output.Interaction.Equals(NewOutputData.Interaction))
            {
                NewOutputData = data.Output;
                RefreshState();
            }
        }

        internal ShutterOpenHours GetShutterOpenHours()
        {
            return ShutterOpenHours;
        }

        internal void ResetHours()
        {
            // These changes are made only in memory; the zeroed values reach disk on the next
            // RefreshState, which saves on every call.
            ShutterOpenHours.InteractionHours.ForEach(h => h.OpenHours = 0.0);
            ShutterOpenHours.TotalOpenHours = 0.0;
            ShutterOpenHours.LastResetTime = DateTime.Now;
        }

        /// <summary>
        /// Start of the interval being timed: set when the shutter opens, and reset when the
        /// interaction changes while the shutter is open.
        /// </summary>
        private DateTime LastOpenTimeOrInteractionChange { get; set; }

        /// <summary>
        /// The New properties hold the latest reported state, and the Previous properties hold the
        /// state RefreshState last applied.
        /// </summary>
        private bool NewShutterState { get; set; }
        private bool PreviousShutterState { get; set; }


        private void RefreshState()
        {
            // A Non interaction is replaced by the current optical data, read from the injected
            // inputs, before the comparison.
            if (NewOutputData.Interaction == InteractionSH.Non)
            {
                NewOutputData = Injected.GetCurrentOpticalData();
            }
            if (NewShutterState != PreviousShutterState || NewOutputData.Interaction != PreviousOutputData.Interaction)
            {
                // The interaction changed while the shutter was open. For example, if the shutter
                // opened with interaction A and A changed to B 90 minutes later, A gains 1.5 hours
                // and timing restarts for B.
                if (PreviousOutputData.Interaction != NewOutputData.Interaction && PreviousShutterState)
                {
                    var item = ShutterOpenHours.InteractionHours.Where(x => x.Interaction == PreviousOutputData.Interaction).FirstOrDefault();
                    if (item != null)
                    {
                        item.OpenHours += (DateTime.Now - LastOpenTimeOrInteractionChange).TotalHours;
                    }
                    LastOpenTimeOrInteractionChange = DateTime.Now;
                }
                else if (PreviousShutterState != NewShutterState && PreviousShutterState)
                {
                    // The shutter closed while the interaction stayed the same, so the open
                    // interval is credited to that interaction.
                    var item = ShutterOpenHours.InteractionHours.Where(x => x.Interaction == PreviousOutputData.Interaction).FirstOrDefault();

                    if (item != null)
                    {
                        item.OpenHours += (DateTime.Now - LastOpenTimeOrInteractionChange).TotalHours;
                    }
                }
                else if (!PreviousShutterState)
                {
                    // The shutter was closed, so whatever changed starts a fresh interval.
                    LastOpenTimeOrInteractionChange = DateTime.Now; 
                }

                // Creates a zero entry the first time an interaction is seen, so later crediting
                // finds it.
                if (ShutterOpenHours.InteractionHours.Where(x => x.Interaction == NewOutputData.Interaction).FirstOrDefault() == null)
                {
                    ShutterOpenHours.InteractionHours.Add(new InteractionHours { Interaction = NewOutputData.Interaction });
                }
                PreviousShutterState = NewShutterState;
                PreviousOutputData = NewOutputData;
                // The total is always recomputed as the sum of the per-interaction hours.
                ShutterOpenHours.TotalOpenHours = ShutterOpenHours.InteractionHours.Select(x => x.OpenHours).Sum();
            }
            // Saves on every call, even when nothing changed.
            Injected.SaveToDisk(ShutterOpenHours);
        }

        private void ShuttersStateChanged(List<IndexedShutterState> shutters)
        {
            foreach (var shutter in shutters)
            {
                // Only shutter index 0 is counted, and only when its reported state differs from
                // the pending one.
                if (shutter.Index == 0 && NewShutterState != shutter.IsShutterOpen)
                {
                    NewShutterState = shutter.IsShutterOpen;
                    RefreshState();
                }
            }
        }

        private void ShutterStateChanged(bool isOpen)
        {
            ShuttersStateChanged(new List<IndexedShutterState>
            {
                new IndexedShutterState
                {
                    Index = 0,
                    IsShutterOpen = isOpen
                }
            });
        }

        #region IDisposable Support
        protected bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The lock and the flag make repeated Dispose calls do the work only once.
            lock (disposeLock)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Treats the shutter as closed and refreshes and saves once more before
                        // unsubscribing, so any open period and the latest state are written to disk.
                        NewShutterState = false;
                        RefreshState();
                        StuffToDispose.ForEach(d =>
                        {
                            if (d != null)
                            {
                                d.Dispose();
                            }
                        });
                        StuffToDispose.Clear();
                    }
                    disposedValue = true;
                }
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
