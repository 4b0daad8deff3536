/*
 * Reads and writes registers of a quadrant ADC board over a CAN controller, addressing every
 * request by BaseId plus a register number and decoding the returned little-endian bytes into
 * integers, version strings, enum values or single-precision voltages. Initialize probes the board
 * by reading the firmware register, and only on success reads the hardware register and sets
 * Connected. Most getters and setters catch failures, log them and return a fallback value.
 * GetVoltage, GetVoltages and GetNormalizedVoltages let exceptions reach the caller.
 */
using System;
using EvmeVia.Abstractions;
using EvmeVia.Software;

namespace EvmeVia.Hardware
{
    /// <summary>
    /// Raw values of register 0x101; GetTriggerSource casts whatever integer the board returns, so
    /// an unlisted number yields an unnamed enum value.
    /// </summary>
    public enum HarpiaQuadrantAdcBoardTriggerSource : ushort
    {
        ExternalImmediate = 1,
        ExternalDelayed = 2,
        InternalGenerated = 3,
    }

    public class HarpiaQuadrantAdcBoard
    {
        private ILogger myLogger;
        private ICyvotraCan myCanController;

        /// <summary>
        /// CAN base address for every register access; it keeps 0x1A8 unless the three-argument
        /// constructor supplies another.
        /// </summary>
        public int BaseId { get; private set; } = 0x1A8;
        public string SerialNumber { get; private set; }
        public string HardwareVersion { get; private set; }
        public string FirmwareVersion { get; private set; }
        /// <summary>
        /// Set to true by a successful Initialize and never set back to false in this class.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Builds a logger of its own when none is given; the controller is stored as passed.
        /// </summary>
        public HarpiaQuadrantAdcBoard(ICyvotraCan controller)
        {
            myCanController = controller;
            myLogger = new InstanceLogger();
        }

        public HarpiaQuadrantAdcBoard(ICyvotraCan controller, ILogger logger)
        {
            myCanController = controller;
            myLogger = logger;
        }


        /// <summary>
        /// Chains to the two-argument constructor first, so the controller and logger are stored
        /// before BaseId is overwritten.
        /// </summary>
        public HarpiaQuadrantAdcBoard(ICyvotraCan controller, ILogger logger, int baseId) : this(controller, logger)
        {
            BaseId = baseId;
        }

        public void Initialize()
        {
            string tmp = "";

            // The firmware read doubles as the presence check; if it fails, the hardware version
            // is never read and both version properties stay null.
            if (GetFirmwareVersion(out tmp))
            {
                FirmwareVersion = tmp;
                HardwareVersion = GetHardwareVersion();
                myLogger.LogEvent("Harpia Quadrant ADC found (FW " + FirmwareVersion + ", HV " + HardwareVersion + ") at 0x" + BaseId.ToString("X"));
                Connected = true;
            }
            else
            {
                myLogger.LogEvent("Harpia Quadrant ADC not found at 0x" + BaseId.ToString("X"));
            }
        }

        /// <summary>
        /// Returns "N/A" when register 1 cannot be read; otherwise it formats the decoded integer
        /// as a part code.
        /// </summary>
        public string GetHardwareVersion()
        {
            var result = myCanController.GetRegister(BaseId, 1);
            if (!result.Item1) return "N/A";

            // Pads the decimal value to seven digits so the fixed substrings below are in range,
            // e.g. 1234567 gives "1234567" and 42 gives "0000042".
            string str = (BytesArrayToInt(result.Item2)).ToString().PadLeft(7, '0');

            // Splits the digits 2-3-2, so 1234567 becomes "E12-345-67" and 42 becomes
            // "E00-000-42".
            return "E" + str.Substring(0, 2) + "-" + str.Substring(2, 3) + "-" + str.Substring(5, 2);
        }

        public bool GetFirmwareVersion(out string strFirmwareVersion)
        {
            var result = myCanController.GetRegister(BaseId, 2);
            if (result.Item1)
            {
                // Reads the bytes highest-first, so register bytes {3, 1, 2} give "2.1.3"; at
                // least three bytes must come back.
                strFirmwareVersion = result.Item2[2].ToString() + "." + result.Item2[1].ToString() + "." + result.Item2[0].ToString();
                return true;
            }
            else
            {
                strFirmwareVersion = "N/A";
                return false;
            }
        }

        public HarpiaQuadrantAdcBoardTriggerSource GetTriggerSource()
        {
            try
            {
                var result = myCanController.GetRegister(BaseId, 0x101);
                if (result.Item1)
                {
                    return (HarpiaQuadrantAdcBoardTriggerSource)BytesArrayToInt(result.Item2);
                }
                else
                    throw new Exception("GetRegister returned false!");

            }
            catch (Exception exc)
            {
                myLogger.LogEvent("GetTriggerSource exception: " + exc.Message);
            }
            // Reached only after a failed read has been logged; callers cannot tell this fallback
            // from a real ExternalDelayed setting.
            return HarpiaQuadrantAdcBoardTriggerSource.ExternalDelayed;
        }

        public void SetTriggerSource(HarpiaQuadrantAdcBoardTriggerSource source)
        {
            try
            {
                // Sends the enum's numeric value as an unsigned integer; a failed write is only
                // logged, so the caller gets no signal.
                var result = myCanController.SetRegisterAndWaitForResponse(BaseId, 0x101, null, (uint)source);
                if (!result.Item1)
                {
                    throw new Exception("SetRegisterAndWaitForResponse returned false!");
                }
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("SetTriggerSource exception: " + exc.Message);
            }
        }


        /// <summary>
        /// Reads register 0x201 for the given pin and returns NaN after logging any failure.
        /// </summary>
        public double GetInstanceVoltage(int pin)
        {
            try
            {
                var result = myCanController.GetRegister(BaseId, 0x201, pin);
                if (result.Item1)
                {
                    return BytesArrayToFloat(result.Item2);
                }
                else
                    throw new Exception("GetRegister returned false!");
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("GetDeceleration exception: " + exc.Message);
            }
            return Double.NaN;
        }

        /// <summary>
        /// Unlike the other readers, this one throws on a failed read instead of logging and
        /// returning a fallback.
        /// </summary>
        public double GetVoltage(int pin)
        {
            var result = myCanController.GetRegister(BaseId, 0x206, pin);
            if (result.Item1)
            {
                return BytesArrayToFloat(result.Item2);
            }
            else throw new Exception("GetRegister returned false!");
        }

        /// <summary>
        /// Detector 0 maps to pins 0, 1 and 2, and detector 1 to pins 3, 4 and 5; any other index
        /// throws before any read.
        /// </summary>
        public double[] GetVoltages(int detector)
        {
            if (detector > 1 || detector < 0) throw new Exception("Wrong quadrant index");
            return new double[] { GetVoltage(detector * 3 + 0), GetVoltage(detector * 3 + 1), GetVoltage(detector * 3 + 2) };
        }

        public double[] GetNormalizedVoltages(int detector)
        {
            if (detector > 1 || detector < 0) throw new Exception("Wrong quadrant index");
            // Normalized channels follow the six raw ones: detector 0 reads pins 6 and 7, and
            // detector 1 reads pins 8 and 9.
            return new double[] { GetVoltage(6 + detector * 2 + 0), GetVoltage(6 + detector * 2 + 1) };
        }

        public double GetInternalTriggerFrequency()
        {
            try
            {
                var result = myCanController.GetRegister(BaseId, 0x202);
                if (result.Item1)
                {
                    return BytesArrayToFloat(result.Item2);
                }
                else
                    throw new Exception("GetRegister returned false!");
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("GetInternalTriggerFrequency exception: " + exc.Message);
            }
            return Double.NaN;
        }

        public void SetInternalTriggerFrequency(double frequency)
        {
            try
            {
                // The value is narrowed to a single-precision float before sending, so it loses
                // precision beyond about seven significant digits.
                var result = myCanController.SetRegisterAndWaitForResponse(BaseId, 0x202, null, (float)frequency);
                if (!result.Item1)
                {
                    throw new Exception("SetRegisterAndWaitForResponse returned false!");
                }
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("SetInternalTriggerFrequency exception: " + exc.Message);
            }
        }

        public double GetExternalTriggerDelay()
        {
            try
            {
                var result = myCanController.GetRegister(BaseId, 0x203);
                if (result.Item1)
                {
                    return BytesArrayToFloat(result.Item2);
                }
                else
                    throw new Exception("GetRegister returned false!");
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("GetExternalTriggerDelay exception: " + exc.Message);
            }
            return Double.NaN;
        }

        public void SetExternalTriggerDelay(double delay)
        {
            try
            {
                var result = myCanController.SetRegisterAndWaitForResponse(BaseId, 0x203, null, (float)delay);
                if (!result.Item1)
                {
                    throw new Exception("SetRegisterAndWaitForResponse returned false!");
                }
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("SetExternalTriggerDelay exception: " + exc.Message);
            }
        }

        public double GetExternalTriggerFrequency()
        {
            try
            {
                var result = myCanController.GetRegister(BaseId, 0x204);
                if (result.Item1)
                {
                    var frequency = BytesArrayToFloat(result.Item2);
                    return frequency;
                }
                else
                    throw new Exception("GetRegister returned false!");
            }
            catch (Exception exc)
            {
                myLogger.LogEvent("GetExternalTriggerFrequency exception: " + exc.Message);
            }
            // Falls back to 0 rather than NaN, so a failed read looks like a zero frequency.
            return 0;
        }

        private int BytesArrayToInt(byte[] data)
        {
            int res = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Little-endian assembly: {0x10, 0x27} gives 0x10 + (0x27 << 8) = 10000; a fourth
                // byte at 0x80 or above makes the result negative.
                res += data[i] << i * 8;
            }
            return res;
        }

        private float BytesArrayToFloat(byte[] data)
        {
            // Needs at least four bytes and decodes them in the machine's byte order.
            return BitConverter.ToSingle(data, 0);
        }
    }
}
