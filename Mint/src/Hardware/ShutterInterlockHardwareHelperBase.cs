/*
 * Base class for shutter/interlock services. It owns the event subjects, exposes them as read-only
 * observables, and collects subscriptions in StuffToDispose for release at disposal. Subclasses
 * implement the hardware commands and push events through the protected subjects.
 */
using Mint.Abstractions;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Mint.Hardware
{
	public abstract class ShutterInterlockHardwareHelperBase : IShutterInterlockHardwareService
	{
		protected readonly Subject<HardwareErrorOccuredArgs> HardwareErrorOccuredSub = new Subject<HardwareErrorOccuredArgs>();
		protected readonly Subject<bool> InterlockStateChangeSub = new Subject<bool>();
		protected readonly Subject<bool> ShutterStateChangedSub = new Subject<bool>();
		protected List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();
		public IObservable<HardwareErrorOccuredArgs> HardwareErrorOccured => HardwareErrorOccuredSub.AsObservable();
		public IObservable<bool> InterlockStateChanged => InterlockStateChangeSub.AsObservable();
		public IObservable<bool> ShutterStateChanged => ShutterStateChangedSub.AsObservable();
		protected readonly Subject<List<IndexedShutterState>> ShuttersStateChangedSub = new Subject<List<IndexedShutterState>>();
		public IObservable<List<IndexedShutterState>> ShuttersStateChanged => ShuttersStateChangedSub.AsObservable();
		public void OpenCloseShutter(bool open)
		{
			// The single-shutter overload always targets shutter 0.
			OpenCloseShutter(0, open);
		}
		public abstract void OpenCloseShutter(int shutterIndex, bool open);
		public abstract void Connect();
		public abstract void SetHoldingPower(int shutterIndex, int holdingPowerPercent);
		public abstract void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor);

		#region IDisposable Support
		/// <summary>
		/// This flag is protected so that derived Dispose overrides can skip repeated work; here it
		/// is set inside the lock below.
		/// </summary>
		protected bool disposedValue = false;
		private readonly object disposeLock = new object();
		protected virtual void Dispose(bool disposing)
		{
			// The lock makes concurrent Dispose calls release the tracked subscriptions only once.
			// Each subscription is null-checked, and the list is emptied afterwards.
			lock (disposeLock)
			{
				if (!disposedValue)
				{
					if (disposing)
					{
						StuffToDispose.ForEach(d => { if (d != null) { d.Dispose(); } });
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
