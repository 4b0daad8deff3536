/*
 * Plain payload classes: four carry a motor index with one new state value (end switch press,
 * availability, homing state or position), one carries hardware error details, and
 * MotorHomingResult holds a homing outcome that MotorIsHomingChangedArgs carries. Values are set
 * in the constructors, and only IsPressed and the MotorHomingResult properties can be changed
 * afterwards.
 */
using System;

namespace Mint.Hardware
{
	/// <summary>
	/// IsPressed has a public setter, unlike MotorIndex and Switch.
	/// </summary>
	public class EndSwitchStatusChangedArgs
	{
		public int MotorIndex { get; private set; }
		public MotorSwitch Switch { get; private set; }
		public bool IsPressed { get; set; }

		public EndSwitchStatusChangedArgs(int motorIndex, MotorSwitch Switch, bool isPressed)
		{
			MotorIndex = motorIndex;
			// The parameter named Switch hides the property, so this. is needed; without it the
			// parameter would be assigned to itself and the property would keep its default.
			this.Switch = Switch;
			IsPressed = isPressed;
		}
	}
	/// <summary>
	/// Exception stays null when the constructor without an exception is used.
	/// </summary>
	public class HardwareErrorOccuredArgs
	{
		public string Description { get; private set; }
		public object Anything { get; private set; }
		public Exception Exception { get; private set; }
		public bool HardwareResetRecommended { get; private set; }
		
		public HardwareErrorOccuredArgs(string description, bool hardwareResetRecommended, Exception ex, object anything)
		{
			Description = description;
			HardwareResetRecommended = hardwareResetRecommended;
			Exception =ex;
			Anything = anything;
		}
		/// <summary>
		/// Chains to the four-argument constructor with Anything set to null, and isCritical
		/// becomes HardwareResetRecommended; new HardwareErrorOccuredArgs("x") gives false, a null
		/// Exception and a null Anything.
		/// </summary>
		public HardwareErrorOccuredArgs(string description, bool isCritical = false, Exception ex = null)
			: this(description, isCritical, ex, null)
		{
		}
		/// <summary>
		/// When the third argument is typed Exception or is a null literal, overload resolution
		/// prefers the constructor above as more specific, so the value lands in Exception; any
		/// other third argument lands here in Anything.
		/// </summary>
		public HardwareErrorOccuredArgs(string description, bool hardwareResetRecommended, object anything)
		{
			Description = description;
			HardwareResetRecommended = hardwareResetRecommended;
			Anything = anything;
		}

	}
	public class MotorAvailableChangedArgs
	{
		public int MotorIndex { get; private set; }
		public bool IsAvailable { get; private set; }
		public MotorAvailableChangedArgs(int motorIndex, bool isAvailable)
		{
			MotorIndex = motorIndex;
			IsAvailable = isAvailable;
		}
	}
	public class MotorHomingResult
	{
		public bool IsSuccess { get; set; }
		/// <summary>
		/// The constructor overwrites this default, so it is null if the caller passes null.
		/// </summary>
		public string FailureDescription { get; set; } = "";
		public int LatchedPositionDifference { get; set; }

		public MotorHomingResult(bool isSuccess, string failureDescription, int latchedPositionDifference = 0)
		{
			IsSuccess = isSuccess;
			FailureDescription = failureDescription;
			LatchedPositionDifference = latchedPositionDifference;
		}

		public override string ToString()
		{
			// Example output: "Failure diff: 12 timeout".
			return (IsSuccess ? "Success" : "Failure") + " diff: " + LatchedPositionDifference + " " + FailureDescription;
		}
	}
	public class MotorIsHomingChangedArgs
	{
		public int MotorIndex { get; private set; }
		public bool IsHoming { get; private set; }
		/// <summary>
		/// Whatever the caller passed, which may be null.
		/// </summary>
		public MotorHomingResult HomingFinishedResult { get; private set; }

		public MotorIsHomingChangedArgs(int motorIndex, bool isHoming, MotorHomingResult homingDoneResult)
		{
			MotorIndex = motorIndex;
			IsHoming = isHoming;
			HomingFinishedResult = homingDoneResult;
		}
	}
	public class PositionChangedArgs
	{
		public int MotorIndex { get; private set; }
		public int Position { get; private set; }
		public PositionChangedArgs(int motorIndex, int position)
		{
			MotorIndex = motorIndex;
			Position = position;
		}
	}
}
