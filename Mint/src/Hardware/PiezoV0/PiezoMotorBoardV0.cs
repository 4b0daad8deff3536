/*
 * Drives a piezo motor controller board over a CAN bus by reading and writing numbered registers
 * through the injected provider. Results come back as success flags, or as nullable values that
 * are null when a read fails. The constructor reads the firmware and hardware versions, and the
 * firmware version decides the feature list. That list gates the ramp-speed calls and picks which
 * register holds absolute slip-stick positions. Signed positions are packed into 24-bit two's
 * complement before writing and unpacked after reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeVia.Abstractions;

namespace Mint.Hardware.PiezoV0
{
    public class DeviceStatus
    {
        public double HighVoltageTemperature0 { get; set; }
        public double HighVoltageTemperature1 { get; set; }
        public double HighVoltageTemperature2 { get; set; }
        public double MCUTemperature { get; set; }
        /// <summary>
        /// Recomputed on every access from the four current readings, with nothing cached.
        /// </summary>
        public double MaxTemperature { get { return new List<double> { HighVoltageTemperature0, HighVoltageTemperature1, HighVoltageTemperature2, MCUTemperature }.Max(); } }
    }


    public class PiezoMotorBoardV0
    {
        public static int DefaultBoardBaseID { get { return 400; } }
        public static int SecondaryBoardBaseID { get { return 912; } }

        /// <summary>
        /// Order matters: Can must be set before the two version reads, and FirmwareVersion must be
        /// read before the feature list is built from it.
        /// </summary>
        public PiezoMotorBoardV0(int canId, ICyvotraCanProvider provider)
        {
            CanId = canId;
            Can = provider;
            FirmwareVersion = GetFirmwareVersion();
            HardwareVersion = GetHardwareVersion();

            AvailableFeatures = PiezoMotorBoardV0VersionControl.GetAvailableFirmwareFeatures(FirmwareVersion);
        }

        /// <summary>
        /// Boards with VoltageRamping use register 518 and others use 519. Moving and reading both
        /// go through this property, so they address the same register.
        /// </summary>
        int AbsolutePositionRegister { get { return AvailableFeatures.Contains(PiezoMotorBoardV0VersionControl.BoardFeatures.VoltageRamping) ? 518 : 519; } }
        public List<PiezoMotorBoardV0VersionControl.BoardFeatures> AvailableFeatures { get; }
        public Version FirmwareVersion { get; }
        public Version HardwareVersion { get; }
        public int CanId { get; }
        ICyvotraCanProvider Can { get; }

        public bool EnableDisableHighVoltage(bool enable)
        {
            // Item1 of the provider's tuple is the success flag; the echoed value is ignored.
            return Can.SetRegisterAndWaitForResponseAsInteger(CanId, 257, 0, enable ? 1 : 0).Item1;
        }
        public bool EnableDisableFan(bool enable)
        {
            return Can.SetRegisterAndWaitForResponseAsInteger(CanId, 261, 0, enable ? 1 : 0).Item1;
        }

        public double? GetHighVoltageMax()
        {
            var res = Can.GetRegisterAsFloat(CanId, 258);
            if (res.Item1 == false)
                return null;
            else
                return res.Item2;
        }

        const int MinDACRampSpeed = 1; //volts per second
        const int MaxDACRampSpeed = 1000; //volts per second

        /// <summary>
        /// Falls back to MaxDACRampSpeed (1000) when ramping is unsupported or the read fails. The
        /// float is rounded with Math.Round's default to-even rule, so 12.6 gives 13 and 12.5 gives
        /// 12.
        /// </summary>
        public int GetDacRampSpeed()
        {
            const int defaultValue = MaxDACRampSpeed;

            if (AvailableFeatures.Contains(PiezoMotorBoardV0VersionControl.BoardFeatures.VoltageRamping) == false)
                return defaultValue;

            var res = Can.GetRegisterAsFloat(CanId, 521);
            if (res.Item1 == false)
                return defaultValue;
            else
                return (int)Math.Round(res.Item2);  
        }

        /// <summary>
        /// Ramping is switched on first, and the result of that write is ignored. The value is then
        /// clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000. The return value reflects only
        /// the speed write.
        /// </summary>
        public bool SetDacRampSpeed(int value)
        {
            if (AvailableFeatures.Contains(PiezoMotorBoardV0VersionControl.BoardFeatures.VoltageRamping) == false)
                return false;

            SetDacRampEnabled(true);
            var convertedValue = (float)value;
            if (convertedValue < MinDACRampSpeed)
                convertedValue = MinDACRampSpeed;
            if (convertedValue > MaxDACRampSpeed)
                convertedValue = MaxDACRampSpeed;

            return Can.SetRegisterAndWaitForResponseAsFloat(CanId, 521, 0, convertedValue).Item1;
        }


        public bool SetDacRampEnabled(bool enable)
        {
            if (AvailableFeatures.Contains(PiezoMotorBoardV0VersionControl.BoardFeatures.VoltageRamping) == false)
                return false;

            return Can.SetRegisterAndWaitForResponseAsInteger(CanId, 522, 0, enable ? 1 : 0).Item1;
        }

        /// <summary>
        /// A failed read counts as 0, so the result is false rather than null; only a stored 1
        /// reads as enabled.
        /// </summary>
        public bool? GetIsDacRampEnabled()
        {
            if (AvailableFeatures.Contains(PiezoMotorBoardV0VersionControl.BoardFeatures.VoltageRamping) == false)
                return false;

            var res = Can.GetRegisterAsInt(CanId, 522);
            var value = res.Item1 ? res.Item2 : 0; //off by default
            return value == 1;
        }


        /// <summary>
        /// Throws before any bus traffic if the position does not fit the 24-bit encoding.
        /// </summary>
        public bool MoveToSlipStickPosition(int index, int position)
        {
            var absPosValue = ValueToTwoComplement(position);
            return Can.SetRegisterAndWaitForResponseAsUint(CanId, AbsolutePositionRegister, index, absPosValue).Item1;
        }


        /// <summary>
        /// Same encoding as a move, but written to register 520 rather than the absolute-position
        /// register.
        /// </summary>
        public bool SetSlipStickPositionNoMovement(int index, int position)
        {
            var absPosValue = ValueToTwoComplement(position);
            return Can.SetRegisterAndWaitForResponseAsUint(CanId, 520, index, absPosValue).Item1;
        }

        public int? GetSlipStickAbsolutePosition(int index)
        {
            var res = Can.GetRegisterAsUint(CanId, AbsolutePositionRegister, index);
            if (!res.Item1)
                return null;

            return ValueFromTwoComplement(res.Item2);
        }

        /// <summary>
        /// Magnitudes up to 2^23 (8388608) are accepted. Negative values are offset by 2^24, so -5
        /// becomes 16777211 and -1 becomes 16777215 (0xFFFFFF).
        /// </summary>
        static uint ValueToTwoComplement(int value)
        {
            var bitCount = 24;
            if (Math.Abs(value) > (1 << (bitCount - 1)))
                throw new Exception($"Value {value} greater than {bitCount}-bit maximum");

            if (value >= 0)
                return (uint)value;
            else
                return (uint)((1 << bitCount) + (uint)value);
        }

        /// <summary>
        /// Raw values up to 2^23 are returned unchanged, and larger ones have 2^24 subtracted, so
        /// 16777211 decodes back to -5.
        /// </summary>
        static int ValueFromTwoComplement(uint value)
        {
            var bitCount = 24;

            if (value <= Math.Pow(2, bitCount - 1))
                return (int)value;

            else
                return (int)(-1 * (Math.Pow(2, bitCount) - value));
        }

        /// <summary>
        /// Writes 1 to register 516 for the given channel index.
        /// </summary>
        public bool StopSlipStick(int index)
        {
            return Can.SetRegisterAndWaitForResponseAsUint(CanId, 516, index, 1).Item1;
        }

        public int? GetNumberOfActiveAxis()
        {
            var res = Can.GetRegisterAsInt(CanId, 517);
            if (res.Item1 == false)
                return null;

            return res.Item2;
        }

        /// <summary>
        /// The range is checked before any write, so an out-of-range count never reaches the board.
        /// </summary>
        public bool SetNumberOfActiveAxis(int number)
        {
            if (number < 1 || number > 4)
                throw new ArgumentOutOfRangeException("active axis number should be in range 1 to 4");

            return Can.SetRegisterAndWaitForResponseAsInteger(CanId, 517, 0, number).Item1;
        }

        /// <summary>
        /// Makes four separate reads: register 259 at indices 0 to 2 for the high-voltage
        /// temperatures, and register 260 for the MCU. Success flags are not checked, so a failed
        /// read contributes whatever Item2 the provider returned.
        /// </summary>
        public DeviceStatus GetStatus()
        {
            var hvTemp0 = Can.GetRegisterAsFloat(CanId, 259, 0);
            var hvTemp1 = Can.GetRegisterAsFloat(CanId, 259, 1);
            var hvTemp2 = Can.GetRegisterAsFloat(CanId, 259, 2);
            var mcuTemp = Can.GetRegisterAsFloat(CanId, 260);

            return new DeviceStatus
            {
                HighVoltageTemperature0 = hvTemp0.Item2,
                HighVoltageTemperature1 = hvTemp1.Item2,
                HighVoltageTemperature2 = hvTemp2.Item2,
                MCUTemperature = mcuTemp.Item2
            };
        }

        public int MaxPositionInSteps
        {
            get
            {
                // 2^16 - 1 = 65535, the top of a 16-bit step range.
                return (int)(Math.Pow(2, 16) - 1);
            }
        }

        public bool SetDirectVoltage(int index, int positionInSteps)
        {
            // Accepts 0 to 65535 inclusive, so the cast to uint below cannot wrap.
            if (positionInSteps < 0 || positionInSteps > MaxPositionInSteps)
                throw new ArgumentOutOfRangeException();

            return Can.SetRegisterAndWaitForResponseAsUint(CanId, 514, index, (uint)positionInSteps).Item1;
        }
        public int? GetDirectVoltage(int index)
        {
            var res = Can.GetRegisterAsInt(CanId, 514, index);
            if (!res.Item1)
                return null;
            return res.Item2;
        }


        public SlipStickStatus? GetSlipStickStatus(int channelIndex)
        {
            var res = Can.GetRegisterAsInt(CanId, 515, channelIndex);
            if (!res.Item1)
                return null;

            // Any nonzero register value is reported as Moving.
            if (res.Item2 == 0)
                return SlipStickStatus.Idle;
            else
                return SlipStickStatus.Moving;
        }

        public Version GetFirmwareVersion()
        {
            var res = Can.GetRegister(CanId, 2);
            if (res.Item1)
                return new Version(res.Item2[2], res.Item2[1], res.Item2[0]);
            else
                return null;
        }

        public Version GetHardwareVersion()
        {
            // Register 1 uses the same byte layout as the firmware version in register 2.
            var res = Can.GetRegister(CanId, 1);
            if (res.Item1)
                return new Version(res.Item2[2], res.Item2[1], res.Item2[0]);
            else
                return null;
        }

        public PiezoMotorBoardV0()
        {
        }

        public enum SlipStickStatus
        {
            Idle = 0,
            Moving = 1
        }

    }


}
