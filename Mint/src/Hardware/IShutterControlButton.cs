/*
 * Declares a disposable stream of physical shutter button presses and the shutter and interlock
 * hardware service. That service publishes interlock, shutter and error changes, and opens, closes
 * or configures shutters as a whole or by index.
 */
using System;
using System.Collections.Generic;

namespace Mint.Hardware
{
    public interface IShutterControlButton : IDisposable
    {
        IObservable<bool> ButtonPressed { get; }
    }

    public interface IShutterInterlockHardwareService : IDisposable
    {
        IObservable<bool> InterlockStateChanged { get; }
        IObservable<bool> ShutterStateChanged { get; }
        IObservable<HardwareErrorOccuredArgs> HardwareErrorOccured { get; }
        void OpenCloseShutter(bool open);
        void Connect();
        void OpenCloseShutter(int shutterIndex, bool open);
        IObservable<List<Mint.Abstractions.IndexedShutterState>> ShuttersStateChanged { get; }
        void SetHoldingPower(int shutterIndex, int holdingPowerPercent);
        void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor);
    }
}
