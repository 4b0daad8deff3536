/*
 * Base for motor-board services. It builds a map from configured motor index to board address
 * (board, section, socket) for every non-hidden motor, keeps per-motor homing state and the
 * initial positions passed in, and exposes state-change streams that subclasses feed through the
 * protected subjects. Hardware access, homing and unit conversion are left abstract. The helpers
 * here translate between motor indices and addresses, and decide when a homing attempt has used
 * its last try.
 */
using Mint.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware
{
	public abstract class MotorBoardMotorsServiceBase : IMotorHardwareService, IPushMotorState, IDisposable
	{
		/// <summary>
		/// Per-motor homing state; one empty instance is created for every addressed motor, and
		/// subclasses fill it.
		/// </summary>
		protected class HomingInfo
		{
			public int NormalMaxSpeed { get; set; }
			public int SmallMaxSpeed { get; set; }
			public bool IsHoming { get; set; }
			public CancellationTokenSource Cancel { get; set; }
		}
		/// <summary>
		/// Keyed by motor index; only non-hidden motors from the configuration appear here.
		/// </summary>
		readonly protected Dictionary<int, MotorAddress> AddressDict;
		/// <summary>
		/// The constructor fills this with the same keys as AddressDict.
		/// </summary>
		protected readonly Dictionary<int, HomingInfo> IsMotorHomingDict = new Dictionary<int, HomingInfo>();
		protected readonly Dictionary<int, int> InitialMotorPositions;
		protected readonly HardwareConfiguration HardwareConfiguration;
		protected readonly Subject<EndSwitchStatusChangedArgs> EndSwitchStatusChangedSub = new Subject<EndSwitchStatusChangedArgs>();
		protected readonly Subject<PositionChangedArgs> ActualPositionChangedSub = new Subject<PositionChangedArgs>();
		protected readonly Subject<PositionChangedArgs> TargetPositionChangedSub = new Subject<PositionChangedArgs>();

		/// <summary>
		/// The subjects live as long as the instance and are exposed only through AsObservable, so
		/// subscribers cannot push into them.
		/// </summary>
		protected readonly Subject<bool> DeviceIsConnectedChangedSub = new Subject<bool>();
		protected readonly Subject<MotorAvailableChangedArgs> MotorAvailableChangedSub = new Subject<MotorAvailableChangedArgs>();
		protected readonly Subject<MotorIsHomingChangedArgs> MotorIsHomingChangedSub = new Subject<MotorIsHomingChangedArgs>();
		protected readonly Subject<HardwareErrorOccuredArgs> HardwareErrorOccuredSub = new Subject<HardwareErrorOccuredArgs>();

		public abstract bool Connect();
		public IObservable<EndSwitchStatusChangedArgs> EndSwitchStatusChanged => EndSwitchStatusChangedSub.AsObservable();
		public IObservable<PositionChangedArgs> ActualPositionChanged => ActualPositionChangedSub.AsObservable();
		public IObservable<PositionChangedArgs> TargetPositionChanged => TargetPositionChangedSub.AsObservable();
		public IObservable<bool> DeviceIsConnectedChanged => DeviceIsConnectedChangedSub.AsObservable();
		public IObservable<MotorAvailableChangedArgs> MotorAvailableChanged => MotorAvailableChangedSub.AsObservable();
		public IObservable<MotorIsHomingChangedArgs> MotorIsHomingChanged => MotorIsHomingChangedSub.AsObservable();
		public IObservable<HardwareErrorOccuredArgs> HardwareErrorOccured => HardwareErrorOccuredSub.AsObservable();

		protected MotorBoardMotorsServiceBase(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions)
		{
			AddressDict = new Dictionary<int, MotorAddress>();
			HardwareConfiguration = hardwareConfiguration;
			// Hidden motors are skipped, so later calls for their index throw in GetMotorAddress.
			// Board, section and socket are cast to byte. A duplicate Index makes Dictionary.Add
			// throw.
			foreach (MotorConfiguration mconf in HardwareConfiguration.Motors.Where(x=>x.IsHidden==false))
			{
				AddressDict.Add(mconf.Index, new MotorAddress((byte)mconf.MotorBoardIndex, (byte)mconf.SectionIndex, (byte)mconf.Socket));
			}

			foreach (var a in AddressDict)
			{
				IsMotorHomingDict.Add(a.Key, new HomingInfo());
			}
			// The caller's dictionary is stored as the same reference, not copied.
			InitialMotorPositions = motorPositions;
		}

		public abstract void StartHomingProcedure(int motorIndex, int ZeroOffsetMicroSteps, int MaxPositionInSteps, int maxMsForFullRangeTravel);

		/// <summary>
		/// Continuation of a homing task that threw outside its own handling, such as a failed board
		/// read: homing ends as failed.
		/// </summary>
		protected void EndFaultedHoming(Task homing, int motorIndex)
		{
			// The flag is cleared before the event is published. The message takes the inner
			// exception of the task's AggregateException.
			IsMotorHomingDict[motorIndex].IsHoming = false;
			MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure failed. " + homing.Exception.InnerException.Message, 0)));
		}
		public abstract void StopMotorHoming(int motorIndex);
		public abstract void StopMotor(int motorIndex);
		public abstract int GetMotorTargetPosition(int motorIndex);
		public abstract int GetMotorAcceleration(int motorIndex);
		public abstract int GetMotorActualPosition(int motorIndex);
		public abstract int GetMotorCurrent(int motorIndex);
		public abstract bool GetMotorIsLeftSwitchPressed(int motorIndex);
		public abstract bool GetMotorIsRightSwitchPressed(int motorIndex);
		public abstract bool GetMotorIsHoming(int motorIndex);
		public abstract int GetMotorMaximalVelocity(int motorIndex);
		public abstract int GetMotorMinimalVelocity(int motorIndex);
		public abstract int GetMotorStepDivision(int motorIndex);
		public abstract void SetMotorAcceleration(int motorIndex, int value);
		public abstract void SetMotorMaximalVelocity(int motorIndex, int value);
		public abstract void SetMotorMinimalVelocity(int motorIndex, int value);
		public abstract void SetMotorMaximalPosition(int motorIndex, int value);
		public abstract void SetMotorTargetPosition(int motorIndex, int position);
		public abstract void SetMotorCurrent(int motorIndex, int value);
		public abstract void SetMotorReverseDirection(int motorIndex, bool reverseDirection);
		public abstract void StopAllMotorsExceptFailure();
		public abstract double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional);
		public abstract int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional);
		public abstract double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object addditional);
		public abstract int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional);
		/// <summary>
		/// Throws ArgumentException for any index not in AddressDict, including the indices of
		/// hidden motors.
		/// </summary>
		protected MotorAddress GetMotorAddress(int motorIndex)
		{
			if (AddressDict.TryGetValue(motorIndex, out MotorAddress ma))
			{
				return ma;
			}
			throw new ArgumentException("Motor with index " + motorIndex + " not found!");
		}
		protected int TryGetMotorIndex(MotorAddress address)
		{
			// The reverse lookup is a linear scan over all entries, matching with
			// MotorAddress.Equals.
			var zeroIfNotFound = AddressDict.Where(x => x.Value.Equals(address)).FirstOrDefault();
			// When nothing matches, FirstOrDefault yields the default pair; that case is reported
			// as -1 rather than as a motor index.
			if (zeroIfNotFound.Equals(default(KeyValuePair<int, MotorAddress>)))
			{
				return -1;
			}
			return zeroIfNotFound.Key;
		}

		protected static bool ShouldHomingFailNow(int currentTry, MotorConfiguration.CustomHomingLogicEnum logic)
		{
			// currentTry is zero-based. With TriesCount 3, tries 0 and 1 return false and try 2
			// returns true, so the third failed attempt is the last one.
			return (currentTry + 1) >= logic.TriesCount();
		}

		#region IDisposable Support
		private bool disposedValue = false;
		/// <summary>
		/// The flag makes repeat calls no-ops; with disposing true, this releases
		/// ActualPositionChangedSub.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					ActualPositionChangedSub.Dispose();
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
