/*
 * Turns motor register reads and writes into 6-byte packets and sends them through the delegate
 * passed to the constructor. There are six sections of up to three sockets each; sections 0–3 are
 * on the main board and sections 4–5 on an extension board. Public getters and setters go through
 * GetMotorParam or SetMotorParam to SendMotorCommand, which checks the address and picks the
 * main-board or extension encoding. Both encodings end in SendMotorCommandRaw, which puts a
 * section or motor byte first and the 32-bit command word after it. The only shared state is the
 * time of the last extension packet, used to space those packets apart. InitMotors sets motor
 * counts, clears interrupt masks, sends the board init flag and then applies each motor's settings
 * in that order.
 */
namespace EvmeVia.Hardware.Topas3Board
{
	using IxteTo;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	public class MotorHelper
	{
		/// <summary>
		/// Time the last ExtensionMotor packet was sent. SendMotorCommandRaw sleeps until enough
		/// time has passed since this moment, then stores the new time. While it still holds its
		/// default value, no wait is computed for the first packet.
		/// </summary>
		private DateTime _LastExtensionBoardCommand;

		/// <summary>
		/// All three limits are inclusive indexes: sections 0..5 in total, 0..3 on the main board,
		/// and sockets 0..2 in each section.
		/// </summary>
		public static uint MaxSectionsInBoardIndex => 5;
		public static uint MaxSectionsInMainBoardIndex => 3;
		public static uint MaxMotorsInSectionIndex => 2;

		/// <summary>
		/// The top byte is socket*32 plus the InterruptMask register (22), and the mask goes in
		/// bits 15..8. For example, socket 1 with mask 0 gives (32+22)&lt;&lt;24 = 0x36000000.
		/// Extension motors return without sending anything.
		/// </summary>
		internal void SetMotorInterruptMask(Mint.Hardware.MotorAddress address, byte mask)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return;

			uint value = (uint)(address.Socket * 32 + MotorParamAddress.GetAddress(MotorParamAddress.MotorParams.InterruptMask, false)) << 24;
			value |= ((uint)mask << 8);
			SendMotorCommandRaw(value, address.Section, false);
		}


		/// <summary>
		/// 0xFFF is a 12-bit ceiling for speed and acceleration writes. 0x7FFFF8 keeps positions
		/// inside the 24-bit data field that the packet carries.
		/// </summary>
		public static uint MaxValueForSpeedParameters => 0xFFF;
		public static uint MaxValueForPositions => 0x7FFFF8;

		public uint GetActualPosition(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.ActualPosition);
		public void SetActualPosition(Mint.Hardware.MotorAddress address, uint value) => SetMotorParam(address, MotorParamAddress.MotorParams.ActualPosition, value, throwIfBigger: MaxValueForPositions);

		public uint GetTargetPosition(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.TargetPosition);
		public void SetTargetPosition(Mint.Hardware.MotorAddress address, uint pos) => SetMotorParam(address, MotorParamAddress.MotorParams.TargetPosition, pos, throwIfBigger: MaxValueForPositions);

		public uint GetMinVelocity(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.MinVelocity);
		public void SetMinVelocity(Mint.Hardware.MotorAddress address, uint value) => SetMotorParam(address, MotorParamAddress.MotorParams.MinVelocity, value, throwIfBigger: MaxValueForSpeedParameters);

		public uint GetMaxVelocity(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.MaxVelocity);
		public void SetMaxVelocity(Mint.Hardware.MotorAddress address, uint value) => SetMotorParam(address, MotorParamAddress.MotorParams.MaxVelocity, value, throwIfBigger: MaxValueForSpeedParameters);

		public uint GetActualVelocity(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.ActualVelocity);

		public uint GetAcceleration(Mint.Hardware.MotorAddress address) => GetMotorParam(address, MotorParamAddress.MotorParams.Acceleration);
		/// <summary>
		/// Reads the motor's current divisions and clamps value into [2^(ramp-pulse-1),
		/// 2^(12+ramp-pulse)-1]. It then writes the value and recomputes PMul/PDiv, which depend on
		/// both acceleration and divisions. Example: ramp 5, pulse 3 gives a range of 2..16383. A
		/// clamped value above 4095 still makes SetMotorParam throw. When ramp is not greater than
		/// pulse, the fractional power casts to 0, so the minimum is 0.
		/// </summary>
		public void SetAcceleration(Mint.Hardware.MotorAddress address, uint value)
		{
			Divisions divisions = GetPulseRampStepDivisions(address);

			var minAcceleration = (uint)Math.Pow(2, divisions.RampDivision - divisions.PulseDivision - 1);
			var maxAcceleration = (uint)Math.Pow(2, 12 + divisions.RampDivision - divisions.PulseDivision) - 1;
			if (value > maxAcceleration)
				value = maxAcceleration;
			if (value < minAcceleration)
				value = minAcceleration;

			SetMotorParam(address, MotorParamAddress.MotorParams.Acceleration, value, throwIfBigger: MaxValueForSpeedParameters);

			// Must follow the write, because the PMul/PDiv pair is derived from this acceleration
			// and the same divisions. Both are sent for main-board motors only.
			SetPMulPDiv(address, (int)value, divisions.PulseDivision, divisions.RampDivision);
		}

		/// <summary>
		/// Writes 0 to the LatchingOn register; the uint.MaxValue limit means no range check is
		/// made.
		/// </summary>
		public void SetLatchingOn(Mint.Hardware.MotorAddress address) => SetMotorParam(address, MotorParamAddress.MotorParams.LatchingOn, 0, throwIfBigger: uint.MaxValue);

		/// <summary>
		/// Per-motor settings consumed by InitMotors. DecreasePowerEnumVal must be 0..7, otherwise
		/// SetCurrentLevels throws. The division values are cast to byte and checked by
		/// SetPulseRampStepDivision: pulse and ramp must be at most 15, step at most 7.
		/// </summary>
		public class InitialMotorSettings
		{
			public bool ReverseDirection { get; set; }
			public byte DecreasePowerEnumVal { get; set; }
			public bool IgnoreLeftSwitch { get; set; }
			public bool IgnoreRightSwitch { get; set; }

			public int RampDivision { get; set; }
			public int PulseDivision { get; set; }
			public int StepDivision { get; set; }
		}
		public void InitMotors(IDictionary<Mint.Hardware.MotorAddress, InitialMotorSettings> initialSettings)
		{
			// Counts configured motors per section from the dictionary keys. Any section with no
			// key gets 3 (MaxMotorsInSectionIndex+1). Example: keys in section 0 at sockets 0 and
			// 1 give section 0 a count of 2, and sections 1..5 get 3.
			var motorsCountBySection = initialSettings
				.GroupBy(d => d.Key.Section)
				.ToDictionary(d => d.Key, s => (byte)s.Count());

			//8888 for main board, 8888 for section extension, 8888 for motor extension
			//- bits [31..24] – set masks for communication errors
			//- bits [23..16] – set masks for 'refused' operation errors
			//- bits [15..8] set masks for 'Stalled' (movement interruptions)
			//- bits [7..0] set masks for 'new parameter' warnings.
			for (byte section = 0; section <= MaxSectionsInBoardIndex; section++)
			{
				if (!motorsCountBySection.TryGetValue(section, out byte count))
					count = (byte)(MaxMotorsInSectionIndex + 1);

				// Sections 4 and 5 are skipped inside SetMotorCountInSection, and any exception is
				// discarded there, so the loop always reaches every section.
				SetMotorCountInSection(section, count);
			}
			//there is no invalid address here
			//section must be in the range [0 .. 3]; motor must be in the range [0 .. 2]
			for (byte section = 0; section <= MaxSectionsInMainBoardIndex; section++)
			{
				for (byte motor = 0; motor <= MaxMotorsInSectionIndex; motor++)
				{
					// Sends 4 sections × 3 sockets = 12 writes of mask 0.
					SetMotorInterruptMask(new Mint.Hardware.MotorAddress(0, section, motor), 0);
				}
			}

			//!!! WARNING !!!
			//код ниже не учитывает настроек для концевика с противоположной стороны
			SendMotorCommandRaw(data: 0, section: 0, TopasCommand.SetBoardInitFlag);
			// Each motor gets reference tolerance 0, direction, decrease power, switch ignore and
			// divisions, in that order. For main-board motors, the divisions step reads back
			// acceleration to recompute PMul/PDiv. For extension motors, every step except the
			// division writes returns without sending. Only pulse and ramp divisions are sent
			// there, not step division.
			foreach (var kvp in initialSettings)
			{
				SetRefTolerance(kvp.Key, 0);

				SetInverseDirection(kvp.Key, kvp.Value.ReverseDirection);
				SetDecreasePower(kvp.Key, kvp.Value.DecreasePowerEnumVal);
				SetSwitchIgnore(kvp.Key, kvp.Value.IgnoreLeftSwitch, kvp.Value.IgnoreRightSwitch);
				SetPulseRampStepDivision(
					address: kvp.Key,
					pulseDiv: (byte)kvp.Value.PulseDivision,
					rampDiv: (byte)kvp.Value.RampDivision,
					stepDiv: (byte)kvp.Value.StepDivision);
			}
		}

		private void TestSwitchIgnore(Mint.Hardware.MotorAddress address)
		{
			var before1 = GetAreSwitchesIgnored(address);

			SetSwitchIgnore(address, false, false);
			var after1 = GetAreSwitchesIgnored(address);

			SetSwitchIgnore(address, true, false);
			var after2 = GetAreSwitchesIgnored(address);

			SetSwitchIgnore(address, false, true);
			var after3 = GetAreSwitchesIgnored(address);
		}

		/// <summary>
		/// Acceleration and hold levels are fixed at 7, the top of their 3-bit fields. The
		/// threshold is fixed at 0x78 (120). Only the decrease-power level varies, and a value
		/// above 7 throws in SetCurrentLevels.
		/// </summary>
		public void SetDecreasePower(Mint.Hardware.MotorAddress address, byte value)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return;

			SetCurrentLevels(address,
				isAgtat: 7,
				isAleat: 7,
				isv0: value,
				aThreshold: 0x78);
		}

		/// <summary>
		/// <para>Set motor current levels</para>
		/// <para>Model	Motor Type	Current/Phase</para>
		/// <para>5000	24byte		0.3 Amps     RMS </para>
		/// <para>6000	24byte		0.3 Amps     RMS </para>
		/// <para>8000	24byte		0.5 Bamps    RMS </para>
		/// <para>900	20byte		0.4 Amps     RMS </para>
		/// <para>I max = ( ISxx + 1 ) * K </para>
		/// <para>5000  K = 0.00200 </para>
		/// <para>6000  K = 0.00175 </para>
		/// <para>8000  K = 0.00300 </para>
		/// <para>900   K = 0.00160 </para>
		/// </summary>
		/// <param name="address"></param>
		/// <param name="isAgtat">Acceleration current</param>
		/// <param name="isAleat">Hold current</param>
		/// <param name="isv0">Decrease power current</param>
		/// <param name="aThreshold">IS acceleration threshold (speed)</param>
		private void SetCurrentLevels(Mint.Hardware.MotorAddress address, byte isAgtat, byte isAleat, byte isv0, int aThreshold)
		{
			// The three current fields are 3 bits wide and the threshold is 12 bits. Values are
			// checked before any bits are packed, so nothing is sent on bad input.
			if (isAgtat > 0x07) throw new ArgumentOutOfRangeException(nameof(isAgtat));
			if (isAleat > 0x07) throw new ArgumentOutOfRangeException(nameof(isAleat));
			if (isv0 > 0x07) throw new ArgumentOutOfRangeException(nameof(isv0));
			if (aThreshold > 0xFFF) throw new ArgumentOutOfRangeException(nameof(aThreshold));

			// Addition binds tighter than <<, so this is (socket*32+16)<<24. Example from
			// SetDecreasePower with socket 0 and value 3: 0x10000000 | 7<<20 | 7<<16 | 3<<12 |
			// 0x78 = 0x10773078.
			int value = address.Socket * 32 + 16 << 24;
			value |= isAgtat << 20;
			value |= (isAleat << 16);
			value |= (isv0 << 12);
			value |= aThreshold;

			SendMotorCommandRaw((uint)value, address.Section, false);
		}

		/// <summary>
		/// The count goes in the top byte under the SetMotorCountInSections command. Sections 4 and
		/// 5 send nothing. Any exception from the send is swallowed.
		/// </summary>
		private void SetMotorCountInSection(byte section, byte numberOfMotorsInsSection)
		{
			if (IsExtensionMotor(section))
				return;

			try
			{
				SendMotorCommandRaw((uint)numberOfMotorsInsSection << 24, section,
					TopasCommand.SetMotorCountInSections);
			}
			catch { }
		}

		/// <summary>
		/// Extension motors get both position writes directly. On the main board, max velocity is
		/// read, set to 0 for the two position writes and then restored to the value read. This
		/// keeps the speed limit at zero while actual and target positions differ.
		/// </summary>
		public void SetMotorActualAndTargetPosition(Mint.Hardware.MotorAddress address, uint value)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
			{
				SetActualPosition(address, value);
				SetTargetPosition(address, value);
				return;
			}

			var maxVelocity = GetMaxVelocity(address);
			SetMaxVelocity(address, 0);
			SetActualPosition(address, value);
			SetTargetPosition(address, value);
			SetMaxVelocity(address, maxVelocity);
		}

		/// <summary>
		/// Reads the LatchTriggered register and tests bit 0 of Data[2], which is bit 16 of the
		/// 24-bit value. The method returns true when that bit is 0.
		/// </summary>
		public bool GetIsLatchedTriggered(Mint.Hardware.MotorAddress address) => (SendMotorCommand(address, MotorParamAddress.MotorParams.LatchTriggered, false, 0).Data[2] & 0x01) == 0;

		/// <summary>
		/// The extension table marks LatchedPosition as 255, and GetAddress would throw on it, so
		/// extension motors get 0 without any packet being sent.
		/// </summary>
		public uint GetLatchedPosition(Mint.Hardware.MotorAddress address)
		{
			if (IsExtensionMotor(address))
				return 0;

			return GetMotorParam(address, MotorParamAddress.MotorParams.LatchedPosition);
		}

		/// <summary>
		/// RefTolerance is also 255 in the extension table, so extension motors return early
		/// instead of throwing.
		/// </summary>
		internal void SetRefTolerance(Mint.Hardware.MotorAddress address, uint value)
		{
			if (IsExtensionMotor(address))
				return;

			SetMotorParam(address, MotorParamAddress.MotorParams.RefTolerance, value, throwIfBigger: MaxValueForPositions);
		}

		/// <summary>
		/// Reads global datagram - reads 40bits, from which XX08 is referenced position bits and XXF8 are hall sensor bits,
		///    it also returns low bit of MSB to identify when movement is finished
		/// The main point is that all the data from here is grabbed just after the start
		/// of the motors, as the read is done via serial port the state of the data can change
		/// while the data is being read.
		/// For that purpose there's 40th bit as low bit of MSB that is reset as soon as
		/// all the motors stop their operation. This can help to synchronize all the data
		/// so it is grabbed at the very same moment of the operation.
		/// </summary>
		/// <param name="address"></param>
		/// <returns>tuple (int values, bits) there are only last 31 bits not 40
		/// (so 40th bit of all values will be equal to 0 - check needed)
		///		return (values: (LoSwMask << 24) | (HiSwMask << 16) | (RefSwMask << 8) | PositionMask,
		///				bits: (HallSwMask << 8) | MinMask)
		/// </returns>
		public Tuple<uint, uint> GetGlobalDatagram(Mint.Hardware.MotorAddress address)
		{
			// Runs before the generic range check, so sections 4 and 5 get the "main board only"
			// message.
			ThrowIfExtensionMotor(address);
			ThrowOnInvalidMotorAddress(address);

			const int MaxMilliSecondsToWaitFoLowBitReset = 300;

			const uint GetGobalDatagramStart = 0x60000000;
			const uint GetAllPositions = 0x61000000;
			const uint GetSwitchesDatagram = 0x63000000;

			// Sends the start word, then polls GetAllPositions every 10 ms until bit 6 of Data[1]
			// is clear. The response that passes the test becomes the values half, and one more
			// request reads the switches. Each half holds only the 24 bits from Data[2..4]. If the
			// bit stays set for more than 300 ms, a TimeoutException is thrown.
			SendMotorCommandRaw(GetGobalDatagramStart, address.Section, false);
			var StartTime = DateTime.UtcNow;
			while (true)
			{
				var motorGlobalState = SendMotorCommandRaw(GetAllPositions, address.Section, false);
				if ((motorGlobalState.Data[1] & (1 << 6)) == 0)
				{
					var values = GetValueFromUSBResponse(motorGlobalState);
					var bits = GetValueFromUSBResponse(SendMotorCommandRaw(GetSwitchesDatagram, address.Section, false));
					return Tuple.Create(values, bits);
				}
				if ((DateTime.UtcNow - StartTime).TotalMilliseconds > MaxMilliSecondsToWaitFoLowBitReset)
					throw new TimeoutException($"low bit wasn't reset in {MaxMilliSecondsToWaitFoLowBitReset:n0} ms");

				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Logic is simmilar to GetA/Rtol
		/// </summary>
		/// <param name="address"></param>
		/// <param name="ignoreLeft"></param>
		/// <param name="ignoreRight"></param>
		public void SetSwitchIgnore(Mint.Hardware.MotorAddress address, bool ignoreLeft, bool ignoreRight)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return;

			// The switch register is 20, and the two flags go in bits 8 and 9. Example: socket 1
			// with only left ignored gives (32+20)<<24 | 0x100 = 0x34000100.
			int value = address.Socket * 32 + 20 << 24;
			value |= 0;
			value |= (ignoreLeft ? 1 : 0) << 8;
			value |= (ignoreRight ? 1 : 0) << 9;

			SendMotorCommandRaw((uint)value, address.Section, false);
		}
		/// <summary>
		/// Read-modify-write that keeps the right flag as read. For extension motors, the read
		/// returns (false, false) and the write sends nothing.
		/// </summary>
		public void SetLeftSwitchIgnore(Mint.Hardware.MotorAddress address, bool ignore)
		{
			var switchIgnoreState = GetAreSwitchesIgnored(address);
			SetSwitchIgnore(address, ignore, switchIgnoreState.Item2);
		}
		/// <summary>
		/// Mirror of SetLeftSwitchIgnore that keeps the left flag as read.
		/// </summary>
		public void SetRightSwitchIgnore(Mint.Hardware.MotorAddress address, bool ignore)
		{
			var switchIgnoreState = GetAreSwitchesIgnored(address);
			SetSwitchIgnore(address, switchIgnoreState.Item1, ignore);
		}

		/// <summary>
		/// READ command
		/// </summary>
		/// <param name="address"></param>
		/// <returns>tuple of left and right switch states.
		/// true if ignored, false otherwise
		/// </returns>
		public Tuple<bool, bool> GetAreSwitchesIgnored(Mint.Hardware.MotorAddress address)
		{
			// Reads use the register address plus 1 (21). The flags come back in bits 0 and 1 of
			// Data[3], which are bits 8 and 9 of the value, matching the layout SetSwitchIgnore
			// writes.
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return Tuple.Create(false, false);

			int value = address.Socket * 32 + 20 + 1 << 24;
			var response = SendMotorCommandRaw((uint)value, address.Section, false);
			var left = (response.Data[3] & 0x01) == 1;
			var right = ((response.Data[3] >> 1) & 0x01) == 1;
			return Tuple.Create(left, right);
		}

		/// <summary>
		/// Reads the switch register through socket 0 of the section. Sections 4 and 5 both read
		/// through section 4, and section 5 takes the next byte up (shift 8). Each socket d yields
		/// (bit 2d+1, bit 2d). Example: a data byte of 0b000110 gives (true,false), (false,true)
		/// and (false,false) for sockets 0, 1 and 2.
		/// </summary>
		public List<Tuple<bool, bool>> GetSwitchesState(byte section)
		{
			var switchesActivated = GetMotorParam(
				address: new Mint.Hardware.MotorAddress(0, (byte)(IsExtensionMotor(section) ? 4 : section), 0),
				paramater: MotorParamAddress.MotorParams.ReferenceSwitchPressed);
			int divBySection = section == 5 ? 8 : 0;
			byte data = (byte)(switchesActivated >> divBySection);

			return Enumerable
				.Range(0, 3)
				.Select(d => Tuple.Create(
				((data >> (d * 2 + 1)) & 0x01) == 0x01,
				((data >> (d * 2)) & 0x01) == 0x01))
				.ToList();
		}

		/// <summary>
		/// Writes one of two fixed six-word tables into section RAM at addresses socket*6 to
		/// socket*6+5. Socket 2, for example, uses addresses 12..17. Extension sections return
		/// before any write.
		/// </summary>
		public void SetInverseDirection(Mint.Hardware.MotorAddress address, bool inverse)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return;

			List<uint> NonInverseDirection = new List<uint>()
			{
				1287,
				772,
				1538,
				3343,
				2828,
				11786,
			};
			List<uint> InverseDirection = new List<uint>()
			{
				3343,
				2828,
				3594,
				1287,
				772,
				9730,
			};
			var valuesToUse = inverse ? InverseDirection : NonInverseDirection;
			int shift = address.Socket * 6;
			for (int i = 0; i < valuesToUse.Count; i++)
				WriteRAM(address.Section, (byte)(shift + (byte)i), valuesToUse[i]);
		}

		public struct Divisions
		{
			public byte PulseDivision;
			public byte RampDivision;
			public byte StepDivision;
		}
		/// <summary>
		/// On the extension board only the ramp division is read back; pulse and step are returned
		/// as fixed 4 and 3. On the main board, one read of register 24 yields all three: the high
		/// nibble of Data[3] is pulse, the low nibble is ramp, and the low 3 bits of Data[4] are
		/// step. This matches the layout SetPulseRampStepDivision writes.
		/// </summary>
		public Divisions GetPulseRampStepDivisions(Mint.Hardware.MotorAddress address)
		{
			if (IsExtensionMotor(address))
			{
				var value = GetMotorParam(address, MotorParamAddress.MotorParams.RampDivision);
				return new Divisions()
				{
					PulseDivision = 4,
					RampDivision = (byte)value,
					StepDivision = 3,
				};
			}
			else
			{
				var response = SendMotorCommand(address, MotorParamAddress.MotorParams.PulseDivision, false, 0);
				return new Divisions()
				{
					PulseDivision = (byte)(response.Data[3] >> 4),
					RampDivision = (byte)(response.Data[3] & 0x0F),
					StepDivision = (byte)(response.Data[4] & 0x07),
				};
			}
		}
		/// <summary>
		/// Ranges are checked before the board branch, so both boards reject the same values. The
		/// main-board word is register 24 with pulse in bits 15..12, ramp in 11..8 and step in
		/// 2..0. Example: socket 0 with pulse 3, ramp 7 and step 2 gives 0x18003702. After the
		/// write, PMul/PDiv are recomputed from the motor's current acceleration.
		/// </summary>
		public void SetPulseRampStepDivision(Mint.Hardware.MotorAddress address, byte pulseDiv, byte rampDiv, byte stepDiv)
		{
			ThrowOnInvalidMotorAddress(address);

			if (pulseDiv > 0x0F) throw new ArgumentOutOfRangeException("max value for pulseDivision is 0x0F");
			if (rampDiv > 0x0F) throw new ArgumentOutOfRangeException("max value for rampDivision is 0x0F");
			if (stepDiv > 0x07) throw new ArgumentOutOfRangeException("max value for stepDivision is 7");

			if (IsExtensionMotor(address))
			{
				SendCommandForExtensionBoardMotor(address, MotorParamAddress.MotorParams.PulseDivision, true, pulseDiv);
				SendCommandForExtensionBoardMotor(address, MotorParamAddress.MotorParams.RampDivision, true, rampDiv);
			}
			else
			{
				int value = address.Socket * 32 + MotorParamAddress.GetAddress(MotorParamAddress.MotorParams.PulseDivision, false) << 24;
				value |= (pulseDiv << 12);
				value |= (rampDiv << 8);
				value |= (stepDiv);

				SendMotorCommandRaw((uint)value, address.Section, false);

				var acceleration = GetAcceleration(address);
				SetPMulPDiv(address, (int)acceleration, pulseDiv, rampDiv);
			}
		}

		/// <summary>
		// find K = current / (current index)
		// based on Motor	    Current		Current Index
		// 5000 - 24byte - (0.3A RMS)	0.6A(125)
		// 6000 - 24byte - (0.3A RMS)	0.6A(149)
		// 8000 - 24byte - (0.5A RMS)	0.8A(85)
		// 9000 - 20byte - (0.4A RMS)	0.64A(100)

		// K for 24byte = 600/125 = -> 0.6/149 = 0.004
		// K for 20byte = 640/100 -> 0.64/100 = 0.0064
		/// </summary>
		static double CurrentFactor => 0.22972972;

		/// <summary>
		/// !!! Is not RMS !!!
		/// set milliAmps with a margin so motors with different CurrentFactor get no overcurrent
		/// </summary>
		/// <param name="address"></param>
		/// <param name="current "> in milliamperes</param>
		public void SetCurrentMilliAmperes(Mint.Hardware.MotorAddress address, uint current)
		{
			ThrowOnInvalidMotorAddress(address);

			if (IsExtensionMotor(address))
			{
				SendCommandForExtensionBoardMotor(address, MotorParamAddress.MotorParams.Current, true, current);
				return;
			}

			var milliAmpsWithMargin = current * CurrentFactor;
			if (milliAmpsWithMargin > 0xFF)
				milliAmpsWithMargin = 0xFF;

			uint value = (uint)milliAmpsWithMargin;
			value <<= 24;
			SendMotorCommandRaw(data: value, section: (byte)(address.Section * 3 + address.Socket), TopasCommand.SetCurrent);
		}

		/// <summary>
		/// The command byte is 0x81 | address&lt;&lt;1. Because address is at most 0x3F, the shift
		/// stays in bits 6..1, leaving bit 7 and bit 0 to the packet type. Example: address 5 gives
		/// 0x8B. The result is the 24-bit value from the response.
		/// </summary>
		private uint ReadRAM(byte no, byte address)
		{
			const uint PACKET_TYPE_READ_RAM = 0x81;
			if (no > 0x03)
				throw new ArgumentOutOfRangeException();

			if (address > 0x3F)
				throw new ArgumentOutOfRangeException();

			uint param = PACKET_TYPE_READ_RAM | (uint)(address << 1);
			param <<= 24;

			var response = SendMotorCommandRaw(param, no, false);
			return GetValueFromUSBResponse(response);
		}

		/// <summary>
		/// Section 4 is ignored without error, while section 5 and above throw. The value is ORed
		/// into the low bits, so it must fit in 24 bits to leave the command byte intact. Write
		/// packets use 0x80, so bit 0 is clear where ReadRAM sets it.
		/// </summary>
		private void WriteRAM(byte no, byte address, uint value)
		{
			const uint PACKET_TYPE_WRITE_RAM = 0x80;

			if (no == 4)
				return;

			if (no > 0x03)
				throw new ArgumentOutOfRangeException();

			if (address > 0x3F)
				throw new ArgumentOutOfRangeException();

			uint param = PACKET_TYPE_WRITE_RAM | (uint)(address << 1);
			param <<= 24;
			param |= value;

			var response = SendMotorCommandRaw(param, no, false);
		}

		/// <summary>
		/// Applies a fixed 1% reduction before searching for a PMul/PDiv pair. Only Mul and Div of
		/// the result are sent.
		/// </summary>
		internal void SetPMulPDiv(Mint.Hardware.MotorAddress address,
								  int acceleration,
								  int pulseDiv,
								  int rampDiv)
		{
			double pReduction = 0.01;
			MiscParametesHolder ps = CalcPMulPDiv(acceleration, rampDiv, pulseDiv, pReduction);
			SendPmulPdiv(address, (byte)ps.Mul, (byte)ps.Div);
		}

		/// <summary>
		/// pmul is raised to at least 128 and pdiv capped at 13. They are then packed into register
		/// 18 with pdiv in the low 4 bits and pmul in bits 15..8.
		/// </summary>
		private void SendPmulPdiv(Mint.Hardware.MotorAddress address, byte pmul, byte pdiv)
		{
			if (IsExtensionMotor(address))
				return;

			ThrowOnInvalidMotorAddress(address);
			if (pmul < 128)
				pmul = 128;
			if (pdiv > 13)
				pdiv = 13;

			int value = address.Socket * 32 + MotorParamAddress.GetAddress(MotorParamAddress.MotorParams.PMulPDiv, false) << 24;
			value |= (pdiv & 0x0F);
			value |= (pmul << 8);

			SendMotorCommandRaw((uint)value, address.Section, false);
		}

		private struct MiscParametesHolder
		{
			public int Mul;
			public int Div;
			public double Ideal;
			public double Best;
			public double Reduced;
		}

		/// <summary>
		/// reducedVal = acceleration / (128 * 2^(ramp-pulse)) * (1 - reduction). For each pDiv from
		/// 0 to 13, pMul = trunc(reduced * 8 * 2^pDiv) - 128, and the last pDiv that gives 0..127
		/// wins. Example: acceleration 1000, ramp 7, pulse 4 gives reduced 0.9668. pDiv 4 yields
		/// -5, pDiv 5 yields 119, and pDiv 6 is too large, so Mul 247, Div 5 and Best 247/256. If
		/// no pDiv fits, both stay -1.
		/// </summary>
		private MiscParametesHolder CalcPMulPDiv(
			int acceleration, int rampDiv, int pulseDiv, double pReduction)
		{
			int pDivLocal, pMulLocal;
			int pMul = -1, pDiv = -1;

			double idealValLocal = acceleration / (double)(Math.Pow(2, (rampDiv - pulseDiv) * 128));
			double reducedVal = acceleration / (128.0 * Math.Pow(2, rampDiv - pulseDiv)) * (1.0 - pReduction);

			for (pDivLocal = 0; pDivLocal <= 13; pDivLocal++)
			{
				pMulLocal = (int)(reducedVal * 8.0 * Math.Pow(2, pDivLocal)) - 128;
				if ((0 <= pMulLocal) && (pMulLocal <= 127))
				{
					pMul = pMulLocal + 128;
					pDiv = pDivLocal;
				}
			}
			return new MiscParametesHolder()
			{
				Mul = pMul,
				Div = pDiv,
				Best = pMul / (double)Math.Pow(2, pDiv + 3),
				Ideal = idealValLocal,
				Reduced = reducedVal,
			};
		}

		/// <summary>
		/// Checks only the upper bounds: section at most 5 and socket at most 2.
		/// </summary>
		private void ThrowOnInvalidMotorAddress(Mint.Hardware.MotorAddress address)
		{
			if (address.Section > MaxSectionsInBoardIndex)
				throw new ArgumentException("max section == " + MaxSectionsInBoardIndex);

			if (address.Socket > MotorHelper.MaxMotorsInSectionIndex)
				throw new ArgumentException("max socket == " + MaxMotorsInSectionIndex);
		}
		/// <summary>
		/// Sections 4 and 5 are the extension board; both overloads use the same boundary.
		/// </summary>
		public static bool IsExtensionMotor(Mint.Hardware.MotorAddress address) => address.Section > MaxSectionsInMainBoardIndex;
		public static bool IsExtensionMotor(byte section) => section > MaxSectionsInMainBoardIndex;
		public static void ThrowIfExtensionMotor(Mint.Hardware.MotorAddress address)
		{
			if (address.Section > MaxSectionsInMainBoardIndex)
				throw new ArgumentException("available only for main board: max section == " + MaxSectionsInMainBoardIndex);

		}
		/// <summary>
		/// Maps each logical parameter to a register byte for each board, with 255 marking a
		/// parameter the board lacks. Both tables are expression-bodied properties, so each
		/// GetAddress call builds a new dictionary. Main-board addresses are the write form; reads
		/// add 1.
		/// </summary>
		private static class MotorParamAddress
		{
			public enum MotorParams
			{
				TargetPosition = 0,
				ActualPosition = 1,
				InterruptMask = 2,
				MinVelocity = 3,
				MaxVelocity = 4,
				ActualVelocity = 5,
				Acceleration = 6,
				PulseDivision = 7,
				RampDivision = 8,
				Current = 9,
				PMulPDiv = 10,
				LatchingOn = 11,
				ReferenceSwitchPressed = 12,
				LatchTriggered = 13,
				RefTolerance = 14,
				LatchedPosition = 15
			}

			private static Dictionary<MotorParams, byte> MainBoardDict => new Dictionary<MotorParams, byte>()
			{
				{ MotorParams.TargetPosition, 0},
				{ MotorParams.ActualPosition, 2},
				{ MotorParams.InterruptMask, 22},
				{ MotorParams.MinVelocity, 4},
				{ MotorParams.MaxVelocity, 6},
				{ MotorParams.ActualVelocity, 10},
				{ MotorParams.Acceleration, 12},
				{ MotorParams.PulseDivision, 24},
				{ MotorParams.RampDivision, 255},
				{ MotorParams.Current, 255},
				{ MotorParams.PMulPDiv, 18},

				{ MotorParams.LatchingOn, 28},
				{ MotorParams.ReferenceSwitchPressed, 124},
				{ MotorParams.LatchTriggered, 20},
				{ MotorParams.RefTolerance, 26},
				{ MotorParams.LatchedPosition, 28 },
			};

			private static Dictionary<MotorParams, byte> ExtensionBoardDict => new Dictionary<MotorParams, byte>()
			{
				{ MotorParams.TargetPosition, 6},
				{ MotorParams.ActualPosition, 5},
				{ MotorParams.InterruptMask, 255},
				{ MotorParams.MinVelocity, 8},
				{ MotorParams.MaxVelocity, 9},
				{ MotorParams.ActualVelocity, 255},
				{ MotorParams.Acceleration, 10},
				{ MotorParams.PulseDivision, 11},
				{ MotorParams.RampDivision, 12},
				{ MotorParams.Current, 13},
				{ MotorParams.PMulPDiv, 255},
				{ MotorParams.LatchingOn, 19},
				{ MotorParams.ReferenceSwitchPressed, 7},
				{ MotorParams.LatchTriggered, 19},
				{ MotorParams.RefTolerance, 255},
				{ MotorParams.LatchedPosition, 255},
			};

			/// <summary>
			/// Throws ArgumentException for any 255 entry. This is why callers such as
			/// GetLatchedPosition and SetRefTolerance return early for extension motors.
			/// </summary>
			public static byte GetAddress(MotorParams parameter, bool isExtensionBoard)
			{
				var address = (isExtensionBoard ? ExtensionBoardDict : MainBoardDict)[parameter];
				if (address == 255)
					throw new ArgumentException(parameter + " is invalid for " + (isExtensionBoard ? "extension" : "main") + " board");
				return address;
			}
		}

		/// <summary>
		/// Joins Data[2..4] big-endian into a 24-bit value. For example, bytes 01 02 03 give
		/// 0x010203.
		/// </summary>
		private static uint GetValueFromUSBResponse(USBCommand r) => ((uint)r.Data[2] << 16 | (uint)r.Data[3] << 8 | r.Data[4]);

		private uint GetMotorParam(Mint.Hardware.MotorAddress address, MotorParamAddress.MotorParams paramater) => GetValueFromUSBResponse(SendMotorCommand(address, paramater, false, 0));

		/// <summary>
		/// The limit is checked before sending, so an out-of-range value never reaches the board.
		/// </summary>
		private void SetMotorParam(Mint.Hardware.MotorAddress address, MotorParamAddress.MotorParams paramater, uint value, uint throwIfBigger = uint.MaxValue)
		{
			if (value > throwIfBigger)
				throw new ArgumentOutOfRangeException("value can't be bigger than " + throwIfBigger);

			SendMotorCommand(address, paramater, true, valueToWrite: value);
		}

		private USBCommand SendMotorCommand(Mint.Hardware.MotorAddress address, MotorParamAddress.MotorParams parameter, bool isWrite, uint valueToWrite)
		{
			ThrowOnInvalidMotorAddress(address);
			if (IsExtensionMotor(address))
				return SendCommandForExtensionBoardMotor(address, parameter, isWrite, valueToWrite);
			else
				return SendCommmandForMainBoardMotor(address, parameter, isWrite, valueToWrite);
		}

		/// <summary>
		/// Example: reading ActualPosition (2) on socket 1 gives (32+2+1)&lt;&lt;24 = 0x23000000.
		/// Writing 1000 gives 0x22000000 + 1000. The value is added rather than masked, so it
		/// relies on the callers' range limits.
		/// </summary>
		private USBCommand SendCommmandForMainBoardMotor(Mint.Hardware.MotorAddress address, MotorParamAddress.MotorParams parameter, bool isWrite, uint valueToWrite)
		{
			var paramAddress = MotorParamAddress.GetAddress(parameter, false);
			uint value = (uint)((address.Socket) * 32 + paramAddress + (isWrite ? 0 : 1) << 24);
			if (isWrite)
				value += valueToWrite;
			return SendMotorCommandRaw(value, address.Section, false);
		}

		/// <summary>
		/// The first byte carries the motor number (section-4)*3+socket, with bit 7 set for writes.
		/// Example: a write to section 5 socket 1 gives 4 | 0x80 = 0x84, while a read gives 4. The
		/// top byte of the word is the extension register.
		/// </summary>
		private USBCommand SendCommandForExtensionBoardMotor(Mint.Hardware.MotorAddress address, MotorParamAddress.MotorParams parameter, bool isWrite, uint valueToWrite)
		{
			uint value = ((uint)MotorParamAddress.GetAddress(parameter, true)) << 24;

			byte mNumber = (byte)((address.Section - 4) * 3 + address.Socket);
			if (isWrite)
			{
				mNumber += 0b1000_0000;
				value += valueToWrite;
			}

			return SendMotorCommandRaw(value, mNumber, true);
		}

		/// <param name="data">It reduce32 bit (4 bytes) range to 24 bit (3 bytes) to fill USBCommand structure. Hight 8 bit is erased</param>
		/// <returns></returns>
		private USBCommand SendMotorCommandRaw(uint data, byte section, bool isExtensionBoard)
		{
			return SendMotorCommandRaw(data, section, isExtensionBoard ? TopasCommand.ExtensionMotor : TopasCommand.Motor);
		}

		/// <summary>
		/// Byte 0 is the section or motor byte, bytes 1..4 are the word high byte first, and byte 5
		/// stays 0. Only ExtensionMotor packets are spaced. If the register byte is ActualPosition
		/// or ReferenceSwitchPressed, the wait is up to 20 ms since the last one; otherwise it is
		/// 80 ms. Waits of 5 ms or less are skipped. The test reads only the register, so writes to
		/// ActualPosition also use 20 ms. Example: 30 ms after an ordinary packet, it sleeps 50 ms.
		/// </summary>
		private USBCommand SendMotorCommandRaw(uint data, byte section, TopasCommand command)
		{
			var usbData = new byte[6];
			usbData[0] = section;
			usbData[1] = (byte)(data >> 24);
			usbData[2] = (byte)(data >> 16);
			usbData[3] = (byte)(data >> 8);
			usbData[4] = (byte)(data >> 0);

			// Should be at least 80ms between packets, which are put to motors: DeviceGeneration.cpp:587
			// If there would be no such delays, then delay between commands would be at least 20ms
			if (command == TopasCommand.ExtensionMotor)
			{
				// exception TimeOut in case we read values - Very Bad reason
				if (data >> 24 == MotorParamAddress.GetAddress(MotorParamAddress.MotorParams.ActualPosition, true) ||
					data >> 24 == MotorParamAddress.GetAddress(MotorParamAddress.MotorParams.ReferenceSwitchPressed, true))
				{
					const int READ_DELAY = 20;
					var delay = READ_DELAY - (DateTime.UtcNow - _LastExtensionBoardCommand).TotalMilliseconds;
					if (delay > 5)
						System.Threading.Thread.Sleep((int)delay);
				}
				else
				{
					var delay = 80 - (DateTime.UtcNow - _LastExtensionBoardCommand).TotalMilliseconds;
					if (delay > 5)
						System.Threading.Thread.Sleep((int)delay);
				}
				_LastExtensionBoardCommand = DateTime.UtcNow;
			}

			var response = SendCommand(command, usbData);
			return response;
		}

		/// <summary>
		/// Every packet this helper sends goes through sendCommand, with the command type and the 6
		/// data bytes.
		/// </summary>
		internal MotorHelper(Func<TopasCommand, byte[], USBCommand> sendCommand)
		{
			SendCommand = sendCommand;
		}

		public MotorHelper()
		{
		}

		/// <summary>
		/// Set only by the internal constructor and read only by SendMotorCommandRaw.
		/// </summary>
		private Func<TopasCommand, byte[], USBCommand> SendCommand { get; }
	}
}
