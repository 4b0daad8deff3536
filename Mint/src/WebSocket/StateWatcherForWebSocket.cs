/*
 * Turns state changes in the shutter, laser output and wavelength components into JSON push
 * notices for WebSocket clients. Property-change events and two observable streams each map to a
 * numeric notice type and the new value. A timer polls the expanded interactions every 5 seconds
 * and sends them only when their JSON differs from the last result. Handlers return early when
 * nobody is listening. Dispose removes every subscription and stops the timer.
 */
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;

namespace Mint.WebSocket
{
    internal class StateWatcherForWebSocket : IDisposable
    {
        private IPushNotifications Sender;
        private StateWatcherForWebsocketItemsToObserve Items { get; }
        private System.Threading.Timer CheckExpandedInteractionsTimer { get; }

        public StateWatcherForWebSocket(IPushNotifications sender, StateWatcherForWebsocketItemsToObserve items)
        {
            Sender = sender;
            Items = items;
            Items.ShutterInterlock.PropertyChanged += ShutterInterlock_PropertyChange;
            Items.LaserOutputControl.PropertyChanged += LaserOutputControl_PropertyChanged;
            Items.WavelengthControl.PropertyChanged += WavelengthControl_PropertyChanged;
            // The baseline is taken before the timer starts, so its first tick (due at once) sends
            // nothing unless the interactions changed in between.
            _ExpandedInteractionsLastCalc = JsonConvert.SerializeObject(Items.WavelengthControl.GetExpandedInteractions());
            // The timer has a due time of 0 and a period of 5000 ms.
            CheckExpandedInteractionsTimer = new System.Threading.Timer(CheckExpandedInteractionsTimerCallback, null, 0, 5000);
            ToDispose.Add(Items.WavelengthChanged.Subscribe(WavelengthChanged));
            ToDispose.Add(Items.GeneralFailureOccured.Subscribe(GeneralFailureOccured));
            // The timer joins the subscriptions in ToDispose, so Dispose stops polling together
            // with the stream handlers.
            ToDispose.Add(CheckExpandedInteractionsTimer);
        }

        private void GeneralFailureOccured(GeneralFailure failure)
        {
            if (!Sender.HasActiveListeners)
                return;

            Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.GeneralFailure, failure));
        }

        private void WavelengthControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Sender.HasActiveListeners)
                return;

            // The cast assumes only the WavelengthControl in Items raises this event, because the
            // constructor subscribes only that instance.
            var obj = (WavelengthControl)sender;

            switch (e.PropertyName)
            {
                case nameof(obj.WavelengthSettingCompletionPart):
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.WavelengthMotorsCompletitionPart, obj.WavelengthSettingCompletionPart));
                    break;
            }
        }

        private bool _IsRecalculatingExpandedInterctions = false;
        private string _ExpandedInteractionsLastCalc = "";
        /// <summary>
        /// Timer ticks run on thread-pool threads and can overlap. The flag makes a tick return at
        /// once while an earlier one is still computing. There is no listener check here, so the
        /// stored JSON keeps following the current state even when nobody is connected.
        /// </summary>
        private void CheckExpandedInteractionsTimerCallback(object state)
        {
            if (_IsRecalculatingExpandedInterctions)
                return;

            _IsRecalculatingExpandedInterctions = true;
            var expandedInteractions = Items.WavelengthControl.GetExpandedInteractions();
            var expandedInteractionsJson = JsonConvert.SerializeObject(expandedInteractions);
            // The JSON strings are compared rather than the objects. For example, if a tick yields
            // the same JSON as the last one, nothing is sent and the stored string stays as it is.
            if (expandedInteractionsJson != _ExpandedInteractionsLastCalc)
            {
                _ExpandedInteractionsLastCalc = expandedInteractionsJson;
                Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.ExpandedInteractionsList, expandedInteractions));
            }
            _IsRecalculatingExpandedInterctions = false;
        }

        // 1xx refer to interlock and shutter state
        // 2xx refer to wavelengths changes
        // 3xx refer to laser control stuff
        // 4xx refer to expanded interactions, 5xx to failures

        private void LaserOutputControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Sender.HasActiveListeners)
                return;

            var laserOutputControl = (ILaserOutputControl)sender;

            switch(e.PropertyName)
            {
                case nameof(laserOutputControl.IsOutputEnabled): 
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.LaserOutputEnabled, laserOutputControl.IsOutputEnabled));
                    break;
                case nameof(laserOutputControl.AttenuatorPercentage): 
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.LaserOutputAttenuatorPercentage, laserOutputControl.AttenuatorPercentage));
                    break;
                case nameof(laserOutputControl.PulsePickerDivider): 
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.LaserPulsePickerDivider, laserOutputControl.PulsePickerDivider));
                    break;
                case nameof(laserOutputControl.IsConnected):
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.IsLaserConnected, laserOutputControl.IsConnected));
                    break;
            }
        }

        private void ShutterInterlock_PropertyChange(object sender, PropertyChangedEventArgs e)
        {
            if (!Sender.HasActiveListeners)
                return;

            var shutterInterlockController = (ShutterInterlockController)sender;

            switch (e.PropertyName)
            {
                case nameof(shutterInterlockController.IsShutterOpen):
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.ShutterState, shutterInterlockController.IsShutterOpen));
                    break;
                // A change to either property sends one notice carrying two type and value pairs.
                // Clients get the shutter state without the wavelength-change closing, together
                // with the flag for that closing.
                case nameof(shutterInterlockController.IsShutterClosedUntilNotice):
                case nameof(shutterInterlockController.ShutterStateExceptUntilNotice):
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.ShutterStateExceptCloseForWavelength, shutterInterlockController.ShutterStateExceptUntilNotice, (int)PushStateChangedNoticeType.ShutterClosedForWavelength, shutterInterlockController.IsShutterClosedUntilNotice));
                    break;
                case nameof(shutterInterlockController.IsInterlockOpen): 
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.InterlockState, shutterInterlockController.IsInterlockOpen));
                    break;
                case nameof(shutterInterlockController.UseLaserOutputControl): 
                    Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.IsLaserControleEnabled, shutterInterlockController.UseLaserOutputControl));
                    break;
            }
        }

        private void WavelengthChanged(OpticalSystemData data)
        {
            if (!Sender.HasActiveListeners)
                return;

            Send(new PushStateChangedPayload((int)PushStateChangedNoticeType.WavelengthChangeQueries, data));
        }

        /// <summary>
        /// Serializes with indentation and hands the text to the sender, which delivers it to its
        /// connected clients.
        /// </summary>
        private void Send(PushStateChangedPayload payload)
        {
            var payloadJson = JsonConvert.SerializeObject(payload, Formatting.Indented);
            Sender.Broadcast(payloadJson);
        }

        #region IDisposable
        private List<IDisposable> ToDispose = new List<IDisposable>();
        private bool disposedValue;

        /// <summary>
        /// The flag makes repeated calls do nothing. The observed objects in Items are only
        /// unsubscribed from, not disposed, so they stay owned by whoever created them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Items.ShutterInterlock.PropertyChanged -= ShutterInterlock_PropertyChange;
                    Items.LaserOutputControl.PropertyChanged -= LaserOutputControl_PropertyChanged;
                    Items.WavelengthControl.PropertyChanged -= WavelengthControl_PropertyChanged;
                    ToDispose.ForEach(x => x.Dispose());
                    ToDispose.Clear();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }

    /// <summary>
    /// Bundles the sources the watcher observes. Every member must be set before the watcher is
    /// constructed, because the constructor uses all of them.
    /// </summary>
    public class StateWatcherForWebsocketItemsToObserve
    {
        public ShutterInterlockController ShutterInterlock { get; set; }
        public IObservable<OpticalSystemData> WavelengthChanged { get; set; }
        public IObservable<GeneralFailure> GeneralFailureOccured { get; set; }
        public ILaserOutputControl LaserOutputControl { get; set; }
        internal WavelengthControl WavelengthControl { get; set; }
    }
}
