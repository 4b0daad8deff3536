/*
 * Shutter control button that exposes a read-only view of a protected subject; nothing in this
 * class pushes values, so subscribers only hear what a subclass sends.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Mint.Hardware
{
	public class DummyShutterControlButton : IShutterControlButton
	{
		protected Subject<bool> ButtonPressedSub = new Subject<bool>();
		public IObservable<bool> ButtonPressed => ButtonPressedSub.AsObservable();
		#region IDisposable Support
		private bool disposedValue = false;
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls harmless; the subject is released only on the
			// first call with disposing true.
			if (!disposedValue)
			{
				if (disposing)
				{
					ButtonPressedSub?.Dispose();
				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
