namespace Mint.Hardware.ThermoLogger
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Mint.Hardware.EthMotorBoardV0;
    using Newtonsoft.Json;
    
    
    /// <summary>
    /// Encapsulation of an Ethernet thermo logger board: a micro-controller module with an Ethernet interface and temperature/humidity sensors
    /// </summary>
    /// <seealso cref="INotifyPropertyChanged" />
    public class ThermoLoggerBoardV0 : INotifyPropertyChanged
    {
        /// <summary>
        /// The exception that is thrown when a command to the thermo logger board fails.
        /// </summary>
        public class ThermoLoggerBoardException : Exception
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ThermoLoggerBoardException"/> class.
            /// </summary>
            public ThermoLoggerBoardException()
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ThermoLoggerBoardException"/> class with a specified
            /// error message.
            /// </summary>
            /// <param name="message">The message that describes the error.</param>
            public ThermoLoggerBoardException(string message)
                : base(message)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ThermoLoggerBoardException"/> class with a specified
            /// error message and a reference to the inner exception that is the cause of this exception.
            /// </summary>
            /// <param name="message">The message that describes the error.</param>
            /// <param name="inner">The exception that is the cause of the current exception. If the <paramref name="inner" /> parameter
            /// is not a null reference, the current exception is raised in a catch block that handles the inner
            /// exception.</param>
            public ThermoLoggerBoardException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Error codes for thermo logger board commands.
        /// </summary>
        public enum ThermoLoggerBoardError : ushort
        {
            /// <summary>
            /// OK status byte
            /// </summary>
            OK = 0,

            /// <summary>
            /// Message Ready status byte
            /// </summary>
            MESSAGE_READY = 1,

            /// <summary>
            /// Invalid command status byte
            /// </summary>
            INVALID_COMMAND = 2,

            /// <summary>
            /// Wrong number of parameters status byte
            /// </summary>
            PARAMETERS_MISSING = 3,

            /// <summary>
            /// Board name too long status byte
            /// </summary>
            NAME_TOO_LONG = 4,

            /// <summary>
            /// Internal software error status byte
            /// </summary>
            INTERNAL_ERROR = 5,

            /// <summary>
            /// Internal flash memory error.
            /// </summary>
            FLASH_ERROR = 6,

            /// <summary>
            /// the I2C bus error.
            /// </summary>
            I2C_BUS_ERROR = 7,

            /// <summary>
            /// firmeware tag missing.
            /// </summary>
            FIRMWARE_TAG_ERROR = 8,

            /// <summary>
            /// timeout error.
            /// </summary>
            TIMEOUT_ERROR = 9,

            /// <summary>
            /// invalid IP address detected .
            /// </summary>
            INVALID_IP = 10,

            /// <summary>
            /// invalid MAC address detected .
            /// </summary>
            INVALID_MAC = 11,

            /// <summary>
            /// command denied, the system is going to reset.
            /// </summary>
            SYSTEM_RESET = 12,

            /// <summary>
            /// IGMP address is invalid .
            /// </summary>
            INVALID_IGMP = 13,

            /// <summary>
            /// Not a real board error, used when any other board error code is received.
            /// </summary>
            UNKNOWN_ERROR = 19329
        }

        public class SensorReading
        {
            /// <summary>
            /// NaN marks a value the board did not supply; properties missing from the JSON reply
            /// keep it.
            /// </summary>
            public double Temperature0 { get; set; } = double.NaN;
            public double Temperature1 { get; set; } = double.NaN;
            public double Humidity0 { get; set; } = double.NaN;
            public double Humidity1 { get; set; } = double.NaN;

            /// <summary>
            /// A new list is built on each access, so changes to it do not reach the reading.
            /// </summary>
            public List<double> Temperatures => new List<double>() { Temperature0, Temperature1 };
            public List<double> Humidities => new List<double>() { Humidity0, Humidity1 };

            /// <summary>
            /// A sensor counts as present only when both its temperature and its humidity are
            /// numbers.
            /// </summary>
            public bool HasSensor0 => !double.IsNaN(Temperature0) && !double.IsNaN(Humidity0);
            public bool HasSensor1 => !double.IsNaN(Temperature1) && !double.IsNaN(Humidity1);
        }

        private IDeviceClient<ThermoLoggerBoardError> _Client;



        /// <summary>
        /// Every property setter returns early on an equal value, so this event fires only on real
        /// changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when property value is changed.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the client that this instance to points command on
        /// </summary>
        /// <value>The object that this instance send/receives data to/from.</value>
        public IDeviceClient<ThermoLoggerBoardError> Client
        {
            get => this._Client;

            private set
            {
                if (object.Equals(this.Client, value))
                {
                    return;
                }

                this._Client = value;
                this.OnPropertyChanged(nameof(this.Client));
            }
        }
        private System.Net.IPAddress _Address;
        /// <summary>
        /// Gets the IP address of this board instance
        /// </summary>
        /// <value>The IP address</value>
        public System.Net.IPAddress Address
        {
            get => this._Address;

            private set
            {
                if (object.Equals(this._Address, value))
                {
                    return;
                }

                this._Address = value;
                this.OnPropertyChanged(nameof(this.Address));
            }
        }

        /// <summary>
        /// Gets or sets the command port to send commands to this board
        /// </summary>
        /// <value>The port.</value>
        public int Port
        {
            private get => this._Port;

            // Changing the port does not touch the current client; the new port applies only when
            // a client is next created.
            set
            {
                if (this._Port == value)
                {
                    return;
                }

                this._Port = value;
                this.OnPropertyChanged(nameof(this.Port));
            }
        }
        private int _Port = 80;

        /// <summary>
        /// Limit on the summed response durations of all tries of one command.
        /// </summary>
        private TimeSpan _MaxAllowableCommandDuration = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Gets or sets the maximum amount of time to try repeating the same command, that times out in some way (e.g. empty packet received)
        /// </summary>
        /// <value>The maximum allowable command duration.</value>
        public TimeSpan MaxAllowableCommandDuration
        {
            get => this._MaxAllowableCommandDuration;

            set
            {
                if (TimeSpan.Equals(this._MaxAllowableCommandDuration, value))
                {
                    return;
                }

                this._MaxAllowableCommandDuration = value;
                this.OnPropertyChanged(nameof(this.MaxAllowableCommandDuration));
            }
        }
        private int _EmptyPackets;
        /// <summary>
        /// Gets the number of zero bytes recevied.
        /// </summary>
        /// <value>The number of zero bytes received.</value>
        public int EmptyPackets
        {
            get => this._EmptyPackets;

            private set
            {
                if (this._EmptyPackets == value)
                {
                    return;
                }

                this._EmptyPackets = value;
                this.OnPropertyChanged(nameof(this.EmptyPackets));
            }
        }
        private int _Errors;
        /// <summary>
        /// Gets the number of errors that occurred after last resetting
        /// </summary>
        /// <value>The number of errors that occured after last reset.</value>
        public int Errors
        {
            get => this._Errors;

            private set
            {
                if (this._Errors == value)
                {
                    return;
                }

                this._Errors = value;
                this.OnPropertyChanged(nameof(this.Errors));
            }
        }
        private bool _IgnoreErrors;
        /// <summary>
        /// Gets or sets a value indicating whether this instance should ignore errors and not throw the exceptions.
        /// </summary>
        /// <value><c>true</c> if ignore errors; otherwise, <c>false</c>.</value>
        public bool IgnoreErrors
        {
            get => this._IgnoreErrors;

            set
            {
                if (this._IgnoreErrors == value)
                {
                    return;
                }

                this._IgnoreErrors = value;
                this.OnPropertyChanged(nameof(this.IgnoreErrors));
            }
        }
        private double _LastCommandDuration;

        /// <summary>
        /// Gets the last response time of the last issued command
        /// </summary>
        /// <value>The last response time in miliseconds.</value>
        public double LastCommandDuration
        {
            get => this._LastCommandDuration;

            set
            {
                if (this._LastCommandDuration == value)
                {
                    return;
                }

                this._LastCommandDuration = value;
                this.OnPropertyChanged(nameof(this.LastCommandDuration));
            }
        }
        private long _CommandCount;
        /// <summary>
        /// Gets the total number of commands issued after last reset
        /// </summary>
        /// <value>The total number of commands issued.</value>
        public long CommandCount
        {
            get => this._CommandCount;

            set
            {
                if (this._CommandCount == value)
                {
                    return;
                }

                this._CommandCount = value;
                this.OnPropertyChanged(nameof(this.CommandCount));
            }
        }

        private string _Name;
        /// <summary>
        /// Gets the name of this board, as it was configured at the time of read.
        /// </summary>
        /// <value>The name of the board.</value>
        public string Name
        {
            get => this._Name;

            private set
            {
                if (string.Equals(this._Name, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._Name = value;
                this.OnPropertyChanged(nameof(this.Name));
            }
        }
        private bool _IsConnected;
        private string _HardwareVersion;

        /// <summary>
        /// Gets the state of the connection to the board.
        /// </summary>
        /// <value>The board connected.</value>
        public bool IsConnected
        {
            get => this._IsConnected;

            private set
            {
                if (this._IsConnected == value)
                {
                    return;
                }

                this._IsConnected = value;
                this.OnPropertyChanged(nameof(this.IsConnected));
            }
        }

        /// <summary>
        /// Gets hardware version string of this board
        /// </summary>
        /// <value>The hardware version in format PCB CODE + REVISION e.g. M1663A, M1663B,...</value>
        public string HardwareVersion
        {
            get => this._HardwareVersion;

            private set
            {
                if (string.Equals(this._HardwareVersion, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._HardwareVersion = value;
                this.OnPropertyChanged(nameof(this.HardwareVersion));
            }
        }

        private Version _FirmwareVersion = new Version();
        /// <summary>
        /// Gets the firmware version read from the  board at the time of read.
        /// </summary>
        /// <value>The firmware version.</value>
        public Version FirmwareVersion
        {
            get => this._FirmwareVersion;

            private set
            {
                // Version's == compares the numbers, so reading the same version again raises no
                // event.
                if (this._FirmwareVersion == value)
                {
                    return;
                }

                this._FirmwareVersion = value;
                this.OnPropertyChanged(nameof(this.FirmwareVersion));
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance uses the UDP client.
        /// </summary>
        /// <value>Always <c>true</c>.</value>
        public bool IsUDPClientUsed => true;

        private bool _UsePassThroughClient;
        private Uri _PassTroughClientUri;
        private string _PassTroughClientTargetBoard;

        /// <summary>
        /// Gets a value indicating whether [use pass through client] - instead of UdpClient this instance can communicate through a local passthrough client.
        /// </summary>
        public bool UsePassThroughClient
        {
            get => this._UsePassThroughClient;

            private set
            {
                if (this._UsePassThroughClient == value)
                {
                    return;
                }

                this._UsePassThroughClient = value;
                this.OnPropertyChanged(nameof(this.UsePassThroughClient));
            }
        }

        /// <summary>
        /// Gets the pass trough client URI.
        /// </summary>
        /// <value>The pass trough client URI.</value>
        public Uri PassTroughClientUri
        {
            get => this._PassTroughClientUri;

            private set
            {
                // Uri's == compares by value, not by reference.
                if (this._PassTroughClientUri == value)
                {
                    return;
                }

                this._PassTroughClientUri = value;
                this.OnPropertyChanged(nameof(this.PassTroughClientUri));
            }
        }

        /// <summary>
        /// Gets the name of the pass trough client target board.
        /// </summary>
        /// <value>The name of the pass trough client target board - with path, if the board is behind another passthrough client</value>
        public string PassTroughClientTargetBoard
        {
            get => this._PassTroughClientTargetBoard;

            private set
            {
                if (string.Equals(this._PassTroughClientTargetBoard, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._PassTroughClientTargetBoard = value;
                this.OnPropertyChanged(nameof(this.PassTroughClientTargetBoard));
            }
        }

        /// <summary>
        /// Recreates the IDeviceClient to use a PassTroughClient specified by the <paramref name="uri" /> and 
        /// <paramref name="targetBoard" /> instead of UdpClient for communication with this board
        /// </summary>
        /// <param name="uri">The URI of local passthrough client.</param>
        /// <param name="targetBoard">The target board.</param>
        /// <remarks>
        /// If a path of more than one name is provided the name first name in the path will be the local passthrough client 
        /// and the following will be called at this instance of this client, e.g. A/B.
        /// </remarks>
        public void SetToUsePassThroug(Uri uri, string targetBoard)
        {
            // The URI and target must be set before CreateClient, which reads them.
            this.PassTroughClientUri = uri;
            this.PassTroughClientTargetBoard = targetBoard;
            this.UsePassThroughClient = true;
            this.Client = this.CreateClient();
        }

        /// <summary>
        /// Recreates the IDeviceClient to use a UdpClient for communication with this board
        /// </summary>
        public void DisablePassTrough()
        {
            // URI and target are kept; the new UDP client uses the current Address and Port.
            this.UsePassThroughClient = false;
            this.Client = this.CreateClient();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThermoLoggerBoardV0"/> class.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        public ThermoLoggerBoardV0(IPAddress ipAddress)
        {
            // Address must be set before CreateClient, which builds the UDP client from Address
            // and the default port 80.
            this.Address = ipAddress;
            this.Client = this.CreateClient();

            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThermoLoggerBoardV0"/> class.
        /// </summary>
        public ThermoLoggerBoardV0()
        {
        }

        /// <summary>
        /// Initializes the data fields of this instance/board.
        /// </summary>
        private void Initialize()
        {
            // A failed firmware read is swallowed and leaves FirmwareVersion at 0.0, which the
            // check below treats as no board; the hardware and name reads are then skipped, and
            // IsConnected stays false.
            try
            {
                this.FirmwareVersion = this.GetFirmwareVersion();
            }
            catch (Exception)
            {
            }

            string hv;
            // Failures in the hardware version and name reads are not caught here and propagate
            // out of the constructor, because IgnoreErrors cannot be set before construction ends.
            if ( 
                (this.FirmwareVersion != new Version())
                &&
                (this.GetHardwareVersion(out hv))
              )
            {
                this.HardwareVersion = hv;
                this.Name = this.GetBoardName();
                this.IsConnected = true;
            }
        }

        private static int IntArrayToMask(int[] arr)
        {
            int mask = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                mask += 1 << arr[i];
            }

            return mask;
        }

        /// <summary>
        /// Drops the first three characters (the ERR prefix) and parses the rest as a name or a
        /// number, e.g. "ERR 7" gives I2C_BUS_ERROR and "ERR 0" gives OK. A number not in the enum
        /// still parses to that raw value, and only text that is neither gives UNKNOWN_ERROR. The
        /// argument must be at least three characters long, or Remove throws.
        /// </summary>
        private static ThermoLoggerBoardError ResolveErrorCode(string arg)
        {
            if (Enum.TryParse<ThermoLoggerBoardError>(arg.Remove(0, 3).Trim(), out ThermoLoggerBoardError err))
            {
                return err;
            }
            return ThermoLoggerBoardError.UNKNOWN_ERROR;
        }

        /// <summary>
        /// Sends the command until a reply passes the checks and the post-processor. Only failures
        /// reported in the result are retried; an exception thrown by the client or by CreateClient
        /// leaves the loop at once. Every failure ends in the outer catch, which either swallows it
        /// under IgnoreErrors or throws a ThermoLoggerBoardException.
        /// </summary>
        private T ProcessCommand<T>(string message, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            // Starts as an empty result so the catch block has something to pass to the handler
            // even if the first send throws.
            MessageResult<ThermoLoggerBoardError> sendReceiveResult = new MessageResult<ThermoLoggerBoardError>();
            double totalDuration = 0;
            int numberOfTries;
            try
            {
                // send command until successful or exception received (limited by MaxAllowableCommandDuration)
                for (numberOfTries = 0;;)
                {
                    // Elapsed time is the sum of the reported response durations, not wall time,
                    // and it is checked only after at least two tries. Example: with the 4 s
                    // default, a first try taking 5000 ms still gets a second try, and the check
                    // before the third try throws.
                    if (totalDuration > this.MaxAllowableCommandDuration.TotalMilliseconds && numberOfTries > 1)
                    {
                        var exception = new ThermoLoggerBoardException("Maximum time for single command reached (" + this.MaxAllowableCommandDuration.TotalSeconds.ToString("F1") + "s). Total tries: " + numberOfTries.ToString() + ". Command: " + message + ", board address: " + this.Client.IpAddress);
                        exception.Data.Add("Timeout", this.MaxAllowableCommandDuration.TotalSeconds);
                        exception.Data.Add("Total Tries", numberOfTries);
                        exception.Data.Add("Command", message);
                        exception.Data.Add("BoardIP", this.Client.IpAddress.ToString());
                        // Durations are in milliseconds; this entry converts them to seconds.
                        exception.Data.Add("LastCommandDuration", this.LastCommandDuration / 1000);
                        exception.Data.Add("TotalCommands", this.CommandCount);
                        throw exception;
                    }

                    // From the fourth try on, a fresh client is built before every send, so a
                    // client left in a bad state is not reused. The new client reads Address, Port
                    // or the pass-through settings as they are at that moment.
                    if (numberOfTries > 2)
                    {
                        this.Client = this.CreateClient();
                    }

                    // The try index passed here is zero-based, because the counter is incremented
                    // only after the send.
                    sendReceiveResult = this.Client.SendAndReceive(message, numberOfTries);

                    ++numberOfTries;
                    ++this.CommandCount;
                    this.LastCommandDuration = sendReceiveResult.Duration;
                    totalDuration += sendReceiveResult.Duration;

                    if (string.IsNullOrEmpty(sendReceiveResult.Response))
                    {
                        ++this.EmptyPackets;
                    }

                    // An empty reply counts as a failure even when the client reports success, so
                    // it is retried and never passed to the post-processor.
                    sendReceiveResult.IsSuccess = sendReceiveResult.IsSuccess && !string.IsNullOrEmpty(sendReceiveResult.Response);

                    CheckErrorCode(message, sendReceiveResult);

                    // The else belongs to the inner if: a successful reply with no post-processor
                    // returns a new T. A post-processor that throws is logged, and the same
                    // command is sent again within the same time limit.
                    if (sendReceiveResult.IsSuccess)
                        if (postProcess != null)
                            try
                            {
                                return postProcess(sendReceiveResult.Response);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("Unexpected answer for ThermoLoggerBoard command " + message + " : " + sendReceiveResult.Response);
                                // The whole result is serialized into the logged exception so the
                                // unexpected reply is kept with it.
                                ApplicationInsightsWeaver.Logger.Client.TrackException(new ArgumentException(JsonConvert.SerializeObject(sendReceiveResult), ex));
                                continue;
                            }
                        else
                            return Activator.CreateInstance<T>();
                    // Reached only for failed replies; the send's own exception is logged, but the
                    // loop goes on.
                    if (sendReceiveResult.Exception != null)
                        ApplicationInsightsWeaver.Logger.Client.TrackException(new ArgumentException(JsonConvert.SerializeObject(sendReceiveResult), sendReceiveResult.Exception));
                }
            }
            catch (Exception e)
            {
                // Under IgnoreErrors the caller gets default(T): null for strings and other
                // reference types, 0 for numbers, and OK for ThermoLoggerBoardError. The handler
                // gets the last result, which is still the empty one if nothing was received.
                if (this.IgnoreErrors)
                {
                    ++this.Errors;
                    this.IgnoredExceptionsHandler?.Invoke(e, caller, sendReceiveResult);
                    return default;
                }

                // Board exceptions, including the time-limit one, are rethrown unchanged; anything
                // else is wrapped with UNKNOWN_ERROR.
                if (e is ThermoLoggerBoardException)
                {
                    throw;
                }

                throw new ThermoLoggerBoardException("ThermoLoggerBoard exception (" + ThermoLoggerBoardError.UNKNOWN_ERROR + ") for command " + message, e);
            }
        }

        private IDeviceClient<ThermoLoggerBoardError> CreateClient()
        {
            if (this.UsePassThroughClient)
            {
                return new PassTroughDeviceClient<ThermoLoggerBoardError>(this.PassTroughClientUri, this.PassTroughClientTargetBoard);
            }

            return new UdpDeviceClient<ThermoLoggerBoardError>(this.Address, this.Port);
        }

        /// <summary>
        /// Only replies starting with ERR but not with ERR 0 are examined; any other reply leaves
        /// IsSuccess as it is. I2C bus and timeout codes stay successful so the post-processor sees
        /// them, and every other code marks the try as failed so it is retried.
        /// </summary>
        private static void CheckErrorCode(string message, MessageResult<ThermoLoggerBoardError> sendReceiveResult)
        {
            if (sendReceiveResult.Response.StartsWith("ERR") && !sendReceiveResult.Response.StartsWith("ERR 0"))
            {
                sendReceiveResult.ResponseError = ResolveErrorCode(sendReceiveResult.Response);
                switch (sendReceiveResult.ResponseError)
                {
                    case ThermoLoggerBoardError.OK:
                    case ThermoLoggerBoardError.I2C_BUS_ERROR:
                    case ThermoLoggerBoardError.TIMEOUT_ERROR:
                        break;
                    default:
                        sendReceiveResult.IsSuccess = false;

                        Trace.WriteLine("ThermoLoggerMotorBoard: " + sendReceiveResult.ResponseError + " when calling " + message);
                        break;
                }
            }
        }

        private Action<Exception, string, MessageResult<ThermoLoggerBoardError>> _IgnoredExceptionsHandler;
        /// <summary>
        /// Gets or sets the handler called when IgnoreErrors flag is set and exception occurs (for logging purposes).
        /// </summary>
        /// <value>The handler called to handle the ignored exceptions.</value>
        public Action<Exception, string, MessageResult<ThermoLoggerBoardError>> IgnoredExceptionsHandler 
        {
            get => this._IgnoredExceptionsHandler;

            set
            {
                if (object.Equals(this.IgnoredExceptionsHandler, value))
                {
                    return;
                }

                this._IgnoredExceptionsHandler = value;
                this.OnPropertyChanged(nameof(this.IgnoredExceptionsHandler));
            }
        }

        private T ProcessCommand<T>(string message, int parameter, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = string.Format("{0} {1}", message, parameter);
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, double parameter, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            // string.Format uses the current culture, so the decimal separator of the double
            // depends on the thread culture.
            string strCommand = string.Format("{0} {1}", message, parameter);
            return this.ProcessCommand(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, int parameter1, double parameter2, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = string.Format("{0} {1} {2}", message, parameter1, parameter2);
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, int parameter1, int parameter2, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = string.Format("{0} {1} {2}", message, parameter1, parameter2);
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, int parameter1, uint parameter2, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = string.Format("{0} {1} {2}", message, parameter1, parameter2);
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, int parameter1, int parameter2, int parameter3, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = string.Format("{0} {1} {2} {3}", message, parameter1, parameter2, parameter3);
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        private T ProcessCommand<T>(string message, int parameter, string argument, Func<string, T> postProcess, [CallerMemberName] string caller = "")
        {
            string strCommand = $"{message} {parameter} {argument}";
            return this.ProcessCommand<T>(strCommand, postProcess, caller);
        }

        /// <summary>
        /// sends given RAW command as is to the board and returns the response.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The response from board</returns>
        public string RawCommand(string command) => this.ProcessCommand(command, ValueConverters.ToString);

        /// <summary>
        /// Returns firmware version.
        /// </summary>
        /// <returns></returns>
        public Version GetFirmwareVersion()
        {
            var strFWVersion = this.ProcessCommand("GET FIRMWARE_VERSION", ValueConverters.ToString);
            if (strFWVersion == null)
            {
                return new Version();
            }
            // v2 firmware gives a "." seperated string, while v1 firmware gives a number...
            if (strFWVersion.Contains("."))
            {
                // Version.Parse needs two to four numeric parts.
                return Version.Parse(strFWVersion);
            }
            // Older firmware sends one integer: bits 16-19 hold the major part, bits 8-15 the
            // minor part and bits 0-7 the build. Example: 66051 (0x010203) gives 1.2.3. This parse
            // runs outside ProcessCommand, so a malformed reply throws to the caller and is not
            // retried.
            int numberVersion = int.Parse(strFWVersion, System.Globalization.CultureInfo.InvariantCulture);
            return new Version((numberVersion >> 16) & 0xf,
                               (numberVersion >> 8)  & 0xff,
                               (numberVersion >> 0)  & 0xff);
        }

        public bool GetHardwareVersion(out string strHardwareVersion)
        {
            // A null reply comes from IgnoreErrors swallowing a failure; N/A is then reported
            // together with false.
            var tmp = this.ProcessCommand("GET HARDWARE_VERSION", ValueConverters.ToString);
            if (tmp == null)
            {
                strHardwareVersion = "N/A";
                return false;
            }
            else
            {
                strHardwareVersion = tmp.Trim(); // for some reason an extra ' ' is added at the end
                return true;
            }
        }

        /// <summary>
        /// Resets the IP board, with a delay.
        /// </summary>
        /// <returns>Possible status byte value</returns>
        /// <remarks></remarks>
        public ThermoLoggerBoardError SystemReset()
        {
            // The reply is read as an error code; ERR 0 gives OK.
            var rslt = this.ProcessCommand("SYSTEM_RESET", ToErrorCode);

            return rslt;
        }

        /// <summary>
        /// Gets the microcontroller temperature in Celsius.
        /// </summary>
        /// <returns>The temperature of the internal microcontroller</returns>
        /// <remarks></remarks>
        public double GetMCUTemperature() => this.ProcessCommand("GET MCU_TEMP", ValueConverters.ToDouble);

        /// <summary>
        /// Gets the running tasks.
        /// </summary>
        /// <returns>Semicolon separated list of tasks running on internal microcontroller with their stack usage</returns>
        /// <remarks></remarks>
        public string GetTasks() => this.ProcessCommand("GET TASKS", ValueConverters.ToString);

        /// <summary>
        /// Gets the time the board has been running.
        /// </summary>
        /// <returns>The board uptime</returns>
        /// <remarks></remarks>
        public TimeSpan GetBoardUptime() => TimeSpan.FromMilliseconds(this.ProcessCommand("GET UPTIME", ValueConverters.ToDouble));

        /// <summary>
        /// Gets the board name.
        /// </summary>
        /// <returns>User defined board name. Max 65 chars</returns>
        /// <remarks></remarks>
        public string GetBoardName()
        {
            string tmpName = this.ProcessCommand("GET BOARD_NAME", ValueConverters.ToString);
            if (tmpName == null)
            {
                return null;
            }
            // Trailing whitespace is removed, and Name is updated as a side effect of every
            // successful read.
            this.Name = tmpName.TrimEnd();
            return tmpName.TrimEnd();
        }

        /// <summary>
        /// Sets the name of the board.
        /// </summary>
        /// <param name="name">User defined board name. Max 65 chars</param>
        /// <returns>The error code returned by the board, <c>OK</c> if successful</returns>
        /// <remarks></remarks>
        public ThermoLoggerBoardError SetBoardName(string name)
        {
            // The name is appended unquoted, so spaces reach the board as typed. Name changes only
            // on OK. Error codes other than I2C bus and timeout are retried by ProcessCommand, so
            // they reach the caller as the time-limit exception rather than as this return value.
            var rtnval = this.ProcessCommand("SET BOARD_NAME " + name, ToErrorCode);
            if (rtnval == ThermoLoggerBoardError.OK)
            {
                this.Name = name;
            }

            return rtnval;
        }

        /// <summary>
        /// Gets the sensor reading.
        /// </summary>
        /// <param name="channel">The sensor channel (0-2)</param>
        /// <returns>The sensor reading, if the sensor is connected correctly, otherwise temp and humid fields will have double.NaN</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">if the selected sensor channel is not available</exception>
        public SensorReading GetSensorReading(int channel)
        {
            // Channels 0, 1 and 2 map to sensor letters A, B and C.
            if ((channel < 0) || (channel > 2))
            {
                throw new ArgumentOutOfRangeException("Channel should be 0-2");
            }

            List<string> channelLetters = new List<string>() { "A", "B", "C" };
            return this.ProcessCommand("GET SENSORS " + channelLetters[channel], ToSensorReading);
        }

        /// <summary>
        /// gets static (manually set) IP address configuration, if the configuration is not set NAN values are set .
        /// </summary>
        /// <returns>The ETHInterfaceBoardStaticIP setting.</returns>
        public StaticIPConfiguration GetStaticIPAddressConfiguration() => this.ProcessCommand("GET STATIC_IP", ValueConverters.ToStaticIPConfiguration);

        public ThermoLoggerBoardError SetStaticIPAddressSource(EthTopasBoard.StaticIPSource source)
        {
            // Only the DIP switch and FRAM sources are mapped; any other value throws before
            // anything is sent.
            string strSource = "";
            switch (source)
            {
                case EthTopasBoard.StaticIPSource.DipSwitch:
                    strSource = "DIP_SWITCH";
                    break;
                case EthTopasBoard.StaticIPSource.FRAM:
                    strSource = "FRAM";
                    break;
                default:
                    throw new NotImplementedException(source.ToString());
            }
            return this.ProcessCommand("SET STATIC_IP_SOURCE " + strSource, ToErrorCode);
        }

        /// <summary>
        /// Sets the static IP address in FRAM memory - NOTICE: Address is written immediatly, and needs to be time consuming verified 
        /// before a system reset happens (to avoid connection problems).
        /// </summary>
        /// <param name="address"></param>
        /// <returns>error code e.g. INVALID_IP</returns>
        public ThermoLoggerBoardError SetFramIPAddress(IPAddress address)
        {
            return this.ProcessCommand("SET STATIC_IP " + address.ToString(), ToErrorCode);
        }

        /// <summary>
        /// Sets the static IP address on MAC match - NOTICE: Address is written immediatly, and needs to be time consuming verified 
        /// before a system reset happens (to avoid connection problems).
        /// </summary>
        /// <param name="address"></param>
        /// <param name="colon_hexadecimal_notation_MAC">StringFactroy.MAC</param>
        /// <returns>error code e.g. INVALID_MAC</returns>
        public ThermoLoggerBoardError SetFramIPAddressOnMacMatch(IPAddress address, string colon_hexadecimal_notation_MAC)
        {
            return this.ProcessCommand("SET STATIC_IP_ON_MAC_MATCH " + address.ToString() + " " + colon_hexadecimal_notation_MAC, ToErrorCode);
        }

        /// <summary>
        /// Sets the static IP address on MAC match via multicast - NOTICE: Address is written immediatly, and needs to be time consuming verified 
        /// before a system reset happens (to avoid connection problems).
        /// </summary>
        /// <param name="address"></param>
        /// <param name="colon_hexadecimal_notation_MAC">StringFactroy.MAC</param>
        /// <param name="resetBoard">Whether the board should reset after the change.</param>
        /// <param name="useFram">Whether the board should use the FRAM address.</param>
        public void SetFramIPAddressOnMacMatchViaMulticast(IPAddress address, string colon_hexadecimal_notation_MAC, bool resetBoard, bool useFram)
        {
            // Flag value sent with the command: bit 0 asks for a reset and bit 1 for the FRAM
            // address. Example: setting both gives 3.
            int restFramByte = 0;
            if (resetBoard)
            {
                restFramByte += 1;
            }
            if (useFram)
            {
                restFramByte += 2;
            }

            string command = "SET STATIC_IP_ON_MAC_MATCH " + address.ToString() + " " + colon_hexadecimal_notation_MAC + " " + restFramByte.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The command goes out once on every local interface to the multicast group, without
            // ProcessCommand's retries or time limit. A failure on one interface is ignored so the
            // remaining interfaces are still tried. No reply is checked, and no result is
            // returned.
            foreach (var localIP in UdpLocatorV2.UdpServiceSender.FindAllLocalIPs())
            {
                try
                {
                    UdpDeviceClient<ThermoLoggerBoardError> tmpClient = new UdpDeviceClient<ThermoLoggerBoardError>(localIP, UdpLocatorV2.UdpServiceFinderCommon.MulticastIP, UdpLocatorV2.UdpServiceFinderCommon.MulticastPort);
                    tmpClient.SendAndReceive(command, 0);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Used as the post-processor for commands whose reply is an error code, so the reply is
        /// expected in the same ERR-prefixed form.
        /// </summary>
        private ThermoLoggerBoardError ToErrorCode(string arg) => ResolveErrorCode(arg);

        /// <summary>
        /// An I2C bus error, which CheckErrorCode lets through, gives a reading with every value
        /// NaN. Any other reply must be JSON; otherwise deserialization throws and ProcessCommand
        /// resends the command.
        /// </summary>
        private static SensorReading ToSensorReading(string arg)
        {
            if (arg.StartsWith("ERR"))
            {
                var err = ResolveErrorCode(arg);
                if (err == ThermoLoggerBoardError.I2C_BUS_ERROR)
                {
                    return new SensorReading();
                }
            }
            return JsonConvert.DeserializeObject<SensorReading>(arg);
        }

    }
}
