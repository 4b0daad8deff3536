/*
 * Wraps two caller-supplied power callbacks with a powered-down flag, and timestamps the last
 * observed movement so idle time can be measured.
 */
using System;

namespace Mint.Hardware
{
	public class LastMoveData
	{
		public LastMoveData(Func<bool> powerDown, Func<bool> powerUp)
		{
			PowerDownAction = powerDown;
			PowerUpAction = powerUp;
		}

		private Func<bool> PowerDownAction { get; }
		private Func<bool> PowerUpAction { get; }
		public void PowerDown()
		{
			// The flag changes only when the callback returns true, so a failed switch leaves the
			// state unchanged and the IfUp/IfDown helpers will try again.
			if (PowerDownAction.Invoke())
			{
				IsPoweredDown = true;
			}
		}
		public void PowerUp()
		{
			if (PowerUpAction.Invoke())
			{
				IsPoweredDown = false;
			}
		}
		public void PowerUpIfDown()
		{
			if (IsPoweredDown)
			{
				PowerUp();
			}
		}
		public void PowerDownIfUp()
		{
			if (!IsPoweredDown)
			{
				PowerDown();
			}
		}
		public bool IsPoweredDown { get; private set; } = false;
		private DateTime LastTimeSeenMoving { get; set; }
		public void ObserveMoving()
		{
			LastTimeSeenMoving = DateTime.UtcNow;
		}
		/// <summary>
		/// Until ObserveMoving is first called the timestamp is DateTime.MinValue, so this returns
		/// a very large number of seconds.
		/// </summary>
		public double SecondsSinceLastMove => (DateTime.UtcNow - LastTimeSeenMoving).TotalSeconds;
	}
}
