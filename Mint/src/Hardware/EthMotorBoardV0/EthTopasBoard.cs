/*
 * Drives an Ethernet motor board through typed methods. Each method builds one ASCII command,
 * sends it through ProcessCommand and converts the reply. The constructor first asks for the
 * firmware version over UDP and switches to TCP for firmware below 4.0. It then reads the hardware
 * version and board name and marks the board connected. If the version query gets no answer, the
 * object keeps version 0.0 and IsConnected stays false. ProcessCommand retries failed or empty
 * replies until a time limit and turns "ERR n" replies into EthTopasBoardException. With
 * IgnoreErrors set, it passes each failure to IgnoredExceptionsHandler and returns the result
 * type's default instead.
 */
namespace Mint.Hardware.EthMotorBoardV0
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using Newtonsoft.Json;

    /// <summary>
    /// Ethernet motor board: a micro-controller with stepper-driver sockets (dSPIN-type registers), shutter,
    /// interlock and optocoupler inputs, ADCs and temperature/humidity sensors, driven by ASCII commands over
    /// UDP (TCP for firmware older than 4.0). Each motor command names the socket: "GET SPEED 2".
    /// </summary>
    public class EthTopasBoard
    {
        /// <summary>
        /// The exception that is thrown when a command to the board fails.
        /// </summary>
        public class EthTopasBoardException : Exception
        {
            public EthTopasBoardException(string message)
                : base(message)
            {
            }

            public EthTopasBoardException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Error codes in "ERR n" replies.
        /// </summary>
        public enum EthTopasBoardError : ushort
        {
            OK = 0,
            MESSAGE_READY = 1,
            INVALID_COMMAND = 2,
            PARAMETERS_MISSING = 3,
            NAME_TOO_LONG = 4,
            INTERNAL_ERROR = 5,
            FLASH_ERROR = 6,
            I2C_BUS_ERROR = 7,
            FIRMWARE_TAG_ERROR = 8,
            TIMEOUT_ERROR = 9,
            INVALID_IP = 10,
            INVALID_MAC = 11,
            SYSTEM_RESET = 12,
            INVALID_IGMP = 13,
            INVALID_SOCKET = 14,
            MOTOR_BUSY = 15,
            CAN_ERROR = 16,
            SHT_NOT_PRESENT = 17,
            /// <summary>
            /// ResolveErrorCode returns this for any reply code that is not a defined member. It is
            /// also named in the message when a non-board exception is wrapped.
            /// </summary>
            UNKNOWN_ERROR = 19329
        }

        /// <summary>
        /// Where the board takes its static IP address from.
        /// </summary>
        public enum StaticIPSource
        {
            DipSwitch,
            FRAM
        }

        /// <summary>
        /// Flags of a stepper driver's status word; bit n of the raw word is the member with value n.
        /// </summary>
        public enum MotorState
        {
            /// <summary>
            /// ToMotorStates tests bit (int)member, so renumbering these members changes which
            /// status bits are decoded.
            /// </summary>
            Busy = 0,
            Idle = 1,
            DirectionForward = 2,
            NotPerformedCommand = 3,
            WrongCommand = 4,
            UnderVoltage = 5,
            ThermalWarning = 6,
            ThermalShutdown = 7,
            OverCurrent = 8,
            StallOnBridgeA = 9,
            StallOnBridgeB = 10,
            FatalFailure = 11
        }

        /// <summary>
        /// Starts as a UDP client and is replaced by a TCP client in the constructor for firmware
        /// below 4.0. Every command after that goes through the current client.
        /// </summary>
        private IDeviceClient<EthTopasBoardError> client;

        public IPAddress Address { get; }
        private const int Port = 80;
        public string Name { get; private set; }
        public string HardwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; } = new Version();
        /// <summary>
        /// Set only at the end of the constructor, after the firmware version query has answered.
        /// </summary>
        public bool IsConnected { get; private set; }
        public bool IgnoreErrors { get; set; }
        /// <summary>
        /// Time budget for one command in ProcessCommand, compared with the sum of reply durations
        /// in milliseconds.
        /// </summary>
        public TimeSpan MaxAllowableCommandDuration { get; set; } = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Receives the exception, the calling member's name and the last reply whenever
        /// IgnoreErrors swallows a failure.
        /// </summary>
        public Action<Exception, string, MessageResult<EthTopasBoardError>> IgnoredExceptionsHandler { get; set; }

        public EthTopasBoard(IPAddress ipAddress)
        {
            Address = ipAddress;
            client = new UdpDeviceClient<EthTopasBoardError>(Address, Port);
            // Any failure here, or a null result under IgnoreErrors, leaves the version at 0.0.
            try
            {
                FirmwareVersion = GetFirmwareVersion() ?? new Version();
            }
            catch (Exception)
            {
            }
            // Version 0.0 means the board gave no usable answer. The object then has no name or
            // hardware version, and IsConnected stays false.
            if (FirmwareVersion == new Version())
            {
                return;
            }
            // From here on, boards with firmware below 4.0 are addressed over TCP.
            if (FirmwareVersion < new Version(4, 0))
            {
                client = new TcpDeviceClient<EthTopasBoardError>(Address, Port);
            }
            // Under IgnoreErrors a failed query gives null, which is shown as "N/A".
            HardwareVersion = ProcessCommand("GET HARDWARE_VERSION", ValueConverters.ToString)?.Trim() ?? "N/A";
            Name = GetBoardName();
            IsConnected = true;
        }

        private static EthTopasBoardError ResolveErrorCode(string arg)
        {
            // Removes the leading "ERR" and parses the rest, so "ERR 15" gives MOTOR_BUSY. A
            // number with no member, such as "ERR 99", passes TryParse but fails IsDefined, so it
            // becomes UNKNOWN_ERROR.
            if (Enum.TryParse(arg.Remove(0, 3).Trim(), out EthTopasBoardError err) && Enum.IsDefined(typeof(EthTopasBoardError), err))
            {
                return err;
            }
            return EthTopasBoardError.UNKNOWN_ERROR;
        }

        /// <summary>
        /// Repeats the send until postProcess converts a reply. A failed send, an empty reply, or
        /// an exception from postProcess each lead to another try, and the try count is passed to
        /// the client.
        /// </summary>
        private T ProcessCommand<T>(string message, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            var result = new MessageResult<EthTopasBoardError>();
            double totalDuration = 0;
            try
            {
                for (int tries = 0; ; )
                {
                    // The limit only applies after at least two tries. With instant failures
                    // counted as 100 ms each and the default 4 s budget, 41 failed tries add up to
                    // 4100 ms, and the next pass throws.
                    if (totalDuration > MaxAllowableCommandDuration.TotalMilliseconds && tries > 1)
                    {
                        throw new EthTopasBoardException("Maximum time for single command reached (" + MaxAllowableCommandDuration.TotalSeconds.ToString("F1") + "s). Total tries: " + tries + ". Command: " + message + ", board address: " + Address);
                    }
                    result = client.SendAndReceive(message, tries);
                    ++tries;
                    // A failed send may return at once; the wait still counts against the time limit.
                    totalDuration += Math.Max(result.Duration, result.IsSuccess ? 0 : 100);
                    // An empty reply counts as a failure and is sent again.
                    result.IsSuccess = result.IsSuccess && !string.IsNullOrEmpty(result.Response);
                    // Every "ERR n" reply except "ERR 0" throws, apart from SHT_NOT_PRESENT and
                    // I2C_BUS_ERROR. Those two reach postProcess as plain text, where Command
                    // turns them into codes and the SHT check reads them as absent.
                    if (result.IsSuccess && result.Response.StartsWith("ERR") && !result.Response.StartsWith("ERR 0"))
                    {
                        result.ResponseError = ResolveErrorCode(result.Response);
                        if (result.ResponseError != EthTopasBoardError.SHT_NOT_PRESENT && result.ResponseError != EthTopasBoardError.I2C_BUS_ERROR)
                        {
                            throw new EthTopasBoardException("EthTopasBoard error (" + result.ResponseError + ") for command " + message);
                        }
                    }
                    if (!result.IsSuccess)
                    {
                        continue;
                    }
                    try
                    {
                        return postProcess(result.Response);
                    }
                    catch (Exception ex)
                    {
                        // An unexpected reply is traced and reported, then the loop sends the
                        // command again within the same time budget.
                        Trace.WriteLine("Unexpected answer for EthTopasBoard command " + message + " : " + result.Response);
                        ApplicationInsightsWeaver.Logger.Client.TrackException(new ArgumentException(JsonConvert.SerializeObject(result), ex));
                    }
                }
            }
            catch (Exception e)
            {
                // With IgnoreErrors set, the caller gets default: null for reference types and 0
                // for numbers. This is why several callers fall back with ??.
                if (IgnoreErrors)
                {
                    IgnoredExceptionsHandler?.Invoke(e, caller, result);
                    return default;
                }
                // Board errors and the time limit keep their own exception. Any other exception is
                // wrapped, with UNKNOWN_ERROR in the message.
                if (e is EthTopasBoardException)
                {
                    throw;
                }
                throw new EthTopasBoardException("EthTopasBoard exception (" + EthTopasBoardError.UNKNOWN_ERROR + ") for command " + message, e);
            }
        }

        /// <summary>
        /// Used for commands whose reply is only a status: "ERR n" maps to its code, and any other
        /// text maps to OK.
        /// </summary>
        private EthTopasBoardError Command(string message, [CallerMemberName] string caller = "") => ProcessCommand(message, ResolveErrorOrOk, caller);

        private static EthTopasBoardError ResolveErrorOrOk(string arg) => arg.StartsWith("ERR") ? ResolveErrorCode(arg) : EthTopasBoardError.OK;

        /// <summary>
        /// Formats every interpolated argument with the invariant culture, so command text does not
        /// depend on the host's regional settings.
        /// </summary>
        private static string Inv(FormattableString s) => FormattableString.Invariant(s);

        public string RawCommand(string command) => ProcessCommand(command, ValueConverters.ToString);

        public Version GetFirmwareVersion()
        {
            return ProcessCommand("GET FIRMWARE_VERSION", s =>
            {
                if (s.Contains("."))
                {
                    return Version.Parse(s.Trim());
                }
                int n = ValueConverters.ToInt(s);
                // Older replies pack the version into an integer: bits 16-19 hold major, and the
                // two lower bytes hold minor and build. For example, 262402 (0x040102) gives
                // 4.1.2.
                return new Version((n >> 16) & 0xf, (n >> 8) & 0xff, n & 0xff);
            });
        }

        public string GetBoardName()
        {
            var name = ProcessCommand("GET BOARD_NAME", ValueConverters.ToString)?.TrimEnd();
            // Name keeps its previous value when the query returns null under IgnoreErrors.
            Name = name ?? Name;
            return name;
        }

        public double GetMCUTemperature() => ProcessCommand("GET MCU_TEMP", ValueConverters.ToDouble);
        public EthTopasBoardSHT11Reposnse GetTemperatureAndHumidity() => ProcessCommand("GET TEMP_AND_HUMIDITY", ValueConverters.ToTemperatureAndHumidity);

        /// <summary>
        /// False when the firmware does not know the command or the board has no SHT sensor.
        /// </summary>
        public bool GetIsSHTTemperaturePresentAndSupported()
        {
            try
            {
                var reply = ProcessCommand("GET TEMP_AND_HUMIDITY", ValueConverters.ToString);
                // A missing sensor arrives as an ERR reply rather than an exception, because
                // ProcessCommand lets SHT_NOT_PRESENT and I2C_BUS_ERROR through. Other failures
                // throw and end up as false, and a null reply under IgnoreErrors also gives false.
                return reply != null && !reply.StartsWith("ERR");
            }
            catch (EthTopasBoardException)
            {
                return false;
            }
        }

        public EthTopasBoardError ResetTemperatureAndHumiditySensors() => Command("RESET TEMP_AND_HUMIDITY");

        public EthTopasBoardAdcResponse GetAdcs() => ProcessCommand("GET ADC", ValueConverters.ToAdcResponse);

        public int GetMotorCount() => ProcessCommand("GET MOTOR_COUNT", ValueConverters.ToInt);

        /// <summary>
        /// Sends a CAN frame through the board; the data goes as big-endian 32-bit words (padded with zeros)
        /// and the raw reply "status word0 word1" is returned.
        /// </summary>
        public string TransmittCan(uint canId, byte[] data)
        {
            // Pads the data to a multiple of four bytes. Five bytes get three zeros and make two
            // words, four bytes get no padding, and empty data gives no words and no trailing
            // space.
            var padded = data.Concat(new byte[(4 - data.Length % 4) % 4]).ToArray();
            // Each four-byte group is reversed before BitConverter reads it. On a little-endian
            // host, bytes 01 02 03 04 therefore become 0x01020304 (16909060).
            var words = Enumerable.Range(0, padded.Length / 4).Select(i => BitConverter.ToUInt32(padded.Skip(i * 4).Take(4).Reverse().ToArray(), 0));
            return ProcessCommand("CAN_TRANSMIT " + canId + (padded.Length > 0 ? " " : "") + string.Join(" ", words), ValueConverters.ToString);
        }

        public EthTopasBoardShuttersStatus GetShuttersStatus() => ProcessCommand("GET SHUTTERS", ValueConverters.ToShuttersStatus);

        public EthTopasBoardError SetShutter(int shutter, bool open) => Command(Inv($"SET SHUTTER {shutter} {(open ? 1 : 0)}"));

        public EthTopasBoardError SetShutterHoldingPower(int shutter, int percent) => Command(Inv($"SET SHUTTER_HOLDING_POWER {shutter} {percent}"));

        public EthTopasBoardInterlockStatus GetInterlockStatus() => ProcessCommand("GET INTERLOCK", ValueConverters.ToInterlockStatus);

        private static List<MotorState> ToMotorStates(int raw)
        {
            // Keeps each member whose bit is set, so raw 6 (bits 1 and 2) gives Idle and
            // DirectionForward.
            return Enum.GetValues(typeof(MotorState)).Cast<MotorState>().Where(d => (raw & (1 << (int)d)) != 0).ToList();
        }

        public int GetStepperStatusAsInt(int socket) => ProcessCommand(Inv($"GET STATUS {socket}"), ValueConverters.ToInt);

        public List<MotorState> GetStepperStatus(int socket) => ToMotorStates(GetStepperStatusAsInt(socket));

        /// <summary>
        /// Status of every socket, indexed by socket, from one "{m0: v, m1: v, ...}" reply.
        /// </summary>
        public List<List<MotorState>> GetAllStepperStatus() => ProcessCommand("GET ALL STATUS", d => ValueConverters.ParseIntsFromStupidJson(d).Select(ToMotorStates).ToList());

        /// <summary>
        /// Positions of all sockets from one reply, indexed by socket.
        /// </summary>
        public List<int> GetAllActualPositions() => ProcessCommand("GET ALL POSITION", ValueConverters.ParseIntsFromStupidJson);

        /// <summary>
        /// This reply is parsed as standard JSON, unlike the other ALL replies, which go through
        /// ParseIntsFromStupidJson.
        /// </summary>
        public List<EthTopasBoardLimitSwitchStatus> GetAllLimitSwitches() => ProcessCommand("GET ALL LIMIT_SWITCH", JsonConvert.DeserializeObject<List<EthTopasBoardLimitSwitchStatus>>);

        private EthTopasBoardLimitSwitchStatus GetLimitSwitch(int socket) => ProcessCommand(Inv($"GET LIMIT_SWITCH {socket}"), ValueConverters.ToLimitSwitchStatus);

        /// <summary>
        /// Pressed switches in board direction: left 0b10, right 0b01.
        /// </summary>
        public int GetLimitswitchStatus(int socket) => GetLimitSwitch(socket).Logical;

        /// <summary>
        /// Enabled switches in board direction: left 0b10, right 0b01.
        /// </summary>
        public int GetLimitswitchEnable(int socket) => GetLimitSwitch(socket).Enabled;

        public EthTopasBoardError SetLimitswitchEnable(int socket, int mask) => Command(Inv($"SET LIMIT_SWITCH_ENABLE {socket} {mask}"));

        public EthTopasBoardError SetLimitswitchInversion(int socket, int mask) => Command(Inv($"SET LIMIT_SWITCH_INVERSION {socket} {mask}"));

        public EthTopasBoardError SetLimitswitchSwapping(int socket, bool swap) => Command(Inv($"SET LIMIT_SWITCH_SWAP {socket} {(swap ? 1 : 0)}"));

        /// <summary>
        /// Ignores or enables the left switch in motor terms: for a reversed motor that is the board's right one.
        /// </summary>
        public EthTopasBoardError SetLeftLimitSwitchIgnore(int socket, bool ignore, bool reversed) => SetSwitchIgnore(socket, reversed ? 0b01 : 0b10, ignore);

        public EthTopasBoardError SetRightLimitSwitchIgnore(int socket, bool ignore, bool reversed) => SetSwitchIgnore(socket, reversed ? 0b10 : 0b01, ignore);

        /// <summary>
        /// Reads the enable mask and writes it back in two separate commands: ignoring a switch
        /// clears its bit, and enabling sets it. With mask 0b11, ignoring the left switch of a
        /// non-reversed motor sends 0b01.
        /// </summary>
        private EthTopasBoardError SetSwitchIgnore(int socket, int bit, bool ignore)
        {
            int mask = GetLimitswitchEnable(socket);
            return SetLimitswitchEnable(socket, ignore ? mask & ~bit : mask | bit);
        }

        public void GetBemfCompensationParameters(int socket, out uint intSpeed, out uint startSlope, out uint finalSlopeAcc, out uint finalSlopeDec)
        {
            // Under IgnoreErrors a null reply falls back to four zeros. The outputs take the first
            // four values in reply order.
            var v = ProcessCommand(Inv($"GET BEMF {socket}"), ValueConverters.ParseIntsFromStupidJson) ?? new List<int> { 0, 0, 0, 0 };
            intSpeed = (uint)v[0];
            startSlope = (uint)v[1];
            finalSlopeAcc = (uint)v[2];
            finalSlopeDec = (uint)v[3];
        }

        public EthTopasBoardError SetBemfCompensationParameters(int socket, uint intSpeed, uint startSlope, uint finalSlopeAcc, uint finalSlopeDec)
        {
            return Command(Inv($"SET BEMF {socket} {intSpeed} {startSlope} {finalSlopeAcc} {finalSlopeDec}"));
        }

        /// <summary>
        /// Raw MIN_SPEED register; bit 12 is the low-speed optimization flag.
        /// </summary>
        public EthTopasBoardError SetMinimumSpeed(int socket, uint value, bool lowSpeedOptimization) => Command(Inv($"SET MIN_SPEED {socket} {value} {(lowSpeedOptimization ? 1 : 0)}"));

        public uint GetMinimumSpeed(int socket, out bool lowSpeedOptimization)
        {
            // The low 12 bits hold the speed and bit 12 holds the flag, so raw 0x1010 returns 16
            // with lowSpeedOptimization set.
            uint raw = (uint)ProcessCommand(Inv($"GET MIN_SPEED {socket}"), ValueConverters.ToInt);
            lowSpeedOptimization = (raw & 0x1000) != 0;
            return raw & 0xFFF;
        }

        public EthTopasBoardError SetMaximumSpeed(int socket, uint value) => Command(Inv($"SET MAX_SPEED {socket} {value}"));

        public EthTopasBoardError SetStallThreshold(int socket, uint value) => Command(Inv($"SET STALL_TH {socket} {value}"));

        public EthTopasBoardError SetFullStepSpeed(int socket, uint value) => Command(Inv($"SET FS_SPD {socket} {value}"));

        public EthTopasBoardError SetAlarmEnable(int socket, uint mask) => Command(Inv($"SET ALARM_EN {socket} {mask}"));

        public EthTopasBoardError SetOcdThreshold(int socket, uint value) => Command(Inv($"SET OCD_TH {socket} {value}"));

        public EthTopasBoardError SetAcceleration(int socket, int value) => Command(Inv($"SET ACC {socket} {value}"));

        public int GetAcceleration(int socket) => ProcessCommand(Inv($"GET ACC {socket}"), ValueConverters.ToInt);

        public EthTopasBoardError SetDeceleration(int socket, int value) => Command(Inv($"SET DEC {socket} {value}"));

        public EthTopasBoardError SetKvalRun(int socket, uint value) => Command(Inv($"SET KVAL_RUN {socket} {value}"));

        public EthTopasBoardError SeKvalHold(int socket, uint value) => Command(Inv($"SET KVAL_HOLD {socket} {value}"));

        public EthTopasBoardError SeKvalDec(int socket, uint value) => Command(Inv($"SET KVAL_DEC {socket} {value}"));

        public EthTopasBoardError SeKvalAcc(int socket, uint value) => Command(Inv($"SET KVAL_ACC {socket} {value}"));

        /// <summary>
        /// Step mode as the exponent of the microstep division: 0 is full step, 7 is 1/128.
        /// </summary>
        public EthTopasBoardError SetStepMode(int socket, int stepDivision) => Command(Inv($"SET STEP_MODE {socket} {stepDivision}"));

        public EthTopasBoardError SoftStop(int socket) => Command(Inv($"SOFT_STOP {socket}"));

        /// <summary>
        /// Moves to <paramref name="position"/> by the shortest way.
        /// </summary>
        public EthTopasBoardError GoTo(int socket, int position) => Command(Inv($"GOTO {socket} {position}"));

        /// <summary>
        /// Moves to <paramref name="position"/> in the given direction (reverse: towards lower positions).
        /// </summary>
        public EthTopasBoardError GoTo(int socket, int position, bool reverse) => Command(Inv($"GOTO_DIR {socket} {(reverse ? 0 : 1)} {position}"));

        public int GetCurrentSpeed(int socket) => ProcessCommand(Inv($"GET SPEED {socket}"), ValueConverters.ToInt);

        public int GetCurrentPosition(int socket) => ProcessCommand(Inv($"GET POSITION {socket}"), ValueConverters.ToInt);

        /// <summary>
        /// Redefines the current position without moving.
        /// </summary>
        public EthTopasBoardError SetCurrentPosition(int socket, int position) => Command(Inv($"SET POSITION {socket} {position}"));
    }
}
