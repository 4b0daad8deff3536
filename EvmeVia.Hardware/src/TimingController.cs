/*
 * Talks to a timing and stopwatch controller over a serial port using ASCII commands that end in
 * CR LF. Initialize probes every port with "?" and keeps the first one whose reply contains
 * timer_stopwatch, then reads version fields with GetSerialNumber. Each command method needs
 * Connected and takes mySerialObject so that only one exchange uses the port at a time. It then
 * sets IsBusy, clears both buffers and writes its command. Depending on the method, it then reads
 * a text reply and looks for "OK", reads a binary reply, or reads nothing. Exceptions inside these
 * methods are logged and end in a false return.
 */
using EvmeVia.Abstractions;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvmeVia.Hardware {
    public class TimingController : IDisposable {
        /// <summary>
        /// A set command counts as successful when its reply contains this text anywhere.
        /// </summary>
        const string strSuccess = "OK";
        const string strError = "ERR";
        /// <summary>
        /// Pause between writing a command and reading its reply. ReadExisting returns only what
        /// has arrived by then, so a slower reply is read as empty or partial.
        /// </summary>
        const int serialReadSleep = 10;     // ms

        ILogger myLogger;
        SerialPort mySerialPort;
        const int BufferSize = 4096;

        /// <summary>
        /// Set true only by Initialize on a matching reply and set false by Dispose. Every command
        /// method checks it before touching the port.
        /// </summary>
        public bool Connected { get; protected set; }
        public bool Verbose { get; set; }
        /// <summary>
        /// Only a flag for callers to poll: it is true while an exchange is in progress. Exclusion
        /// between threads comes from mySerialObject, not from this property.
        /// </summary>
        public bool IsBusy { get; set; }
        private int BaudRate { get; set; } = 115200;
        /// <summary>
        /// Bounds checked by SetDelay. With the infinite defaults, every finite delay passes until
        /// a caller narrows them.
        /// </summary>
        public double MinimumDelay { get; set; } = double.NegativeInfinity;
        public double MaximumDelay { get; set; } = double.PositiveInfinity;
        public string HardwareVersion { get; set; } = "N/A";
        public string FirmwareVersion { get; set; } = "N/A";

        /// <summary>
        /// Lock that serializes the command exchanges so that replies from two threads cannot
        /// interleave in the shared port buffers. Initialize and GetSerialNumber run without it.
        /// </summary>
        private object mySerialObject = new object();

        public TimingController(ILogger _myLogger) {
            myLogger = _myLogger;
        }

        public void Initialize() {
            IsBusy = true;
            // The 2000 ms ReadTimeout also serves as the deadline for the manual wait loops in
            // GetStopwatchDelay, EnableOutput and DisableOutput.
            mySerialPort = new SerialPort {
                BaudRate = BaudRate,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                RtsEnable = true,
                DtrEnable = true,
                NewLine = "\r\n",
                Encoding = Encoding.ASCII,
                ReadBufferSize = BufferSize,
                WriteBufferSize = BufferSize,
                ReadTimeout = 2000,
                WriteTimeout = 1000
            };

            // Ports are tried in the order GetPortNames returns, and the break makes the first
            // match win. A port without a matching reply is closed before the next name is
            // assigned.
            foreach (var tmpPort in System.IO.Ports.SerialPort.GetPortNames()) {
                try {
                    if (Verbose)
                        myLogger.LogEvent("Timing Controller: Looking for timing controller on " + tmpPort);
                    mySerialPort.PortName = tmpPort;

                    mySerialPort.Open();

                    if (mySerialPort.IsOpen) {
                        WriteToSerialPort("?\r\n");

                        Thread.Sleep(serialReadSleep);

                        var strRead = mySerialPort.ReadExisting().ToString();

                        if (Verbose)
                            myLogger.LogEvent(strRead);

                        // The match ignores case because the reply is lowered first. On a match
                        // the port stays open and every later command uses it.
                        if (strRead.ToLower().Contains("timer_stopwatch")) {
                            Connected = true;
                            // Runs a second "?" exchange on the port that just matched, which
                            // fills HardwareVersion and FirmwareVersion for the log line below.
                            GetSerialNumber();
                            myLogger.LogEvent("Timing Controller: found on " + tmpPort + " (HV " + HardwareVersion + ", FV " + FirmwareVersion + ")");
                            break;
                        }

                        mySerialPort.Close();
                    }
                }
                catch (Exception ex) {
                    myLogger.LogEvent("Timing Controller: Serial exception when connecting to " + tmpPort + ": " + ex.Message);
                    // The port is closed only while no controller has been found. Once Connected
                    // is true, the port is kept open.
                    if (!Connected && mySerialPort.IsOpen)
                        mySerialPort.Close();
                }
            }

            if (!Connected) {
                myLogger.LogEvent("Timing Controller: Not found");
            }

            IsBusy = false;
        }

        /// <summary>
        /// Writes set:all with the flag and returns true without reading any reply, so true means
        /// only that the write did not throw.
        /// </summary>
        public bool SetAll(int flag) {
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardInBuffer();
                        mySerialPort.DiscardOutBuffer();

                        if (Verbose) {
                            myLogger.LogEvent($"set:all {flag}");
                        }
                        WriteToSerialPort($"set:all {flag}\r\n");
                        IsBusy = false;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.SetAll: Exception with flag {flag}:" + e.Message);
            }
            return false;
        }


        /// <summary>
        /// Reads n single-precision values of 4 bytes each and returns them multiplied by 1000. For
        /// n = 3 it waits for 12 bytes. With flag 0 the measurement is started with set:out 1, and
        /// any other flag is sent as set:all. When not connected, delays stays an array of n zeros.
        /// </summary>
        public bool GetStopwatchDelay(int n, out double[] delays, int flag = 0) {
            delays = new double[n];
            int nBytes = n * sizeof(float);
            var bytes = new byte[nBytes];

            if (Connected) {
                try {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        if (flag == 0) {
                            WriteToSerialPort("set:out 1\r\n");
                        }
                        else {
                            WriteToSerialPort($"set:all {flag}\r\n");
                        }
                        // Waits up to the read timeout for all n*4 bytes.
                        var measurementWaitStart = DateTime.UtcNow;
                        while (mySerialPort.BytesToRead < nBytes) {
                            if ((DateTime.UtcNow - measurementWaitStart).TotalMilliseconds > mySerialPort.ReadTimeout)
                                throw new TimeoutException();
                            // Sleep(0) only yields the thread, so this loop keeps polling
                            // BytesToRead with no pause until the bytes arrive or the deadline
                            // passes.
                            Thread.Sleep(0);
                        }

                        // set:out 0 is written only once all n values are buffered, and it is sent
                        // on both the flag 0 path and the set:all path.
                        WriteToSerialPort("set:out 0\r\n");
                        mySerialPort.Read(bytes, 0, bytes.Length);
                        IsBusy = false;
                    }

                    // Both branches treat the reply as little-endian. On a little-endian host the
                    // bytes convert directly; on any other host each 4-byte group is first
                    // reversed in place. For example, a raw value of 0.0025 becomes 2.5 after
                    // scaling.
                    if (BitConverter.IsLittleEndian) {
                        for (int i = 0; i < n; ++i) {
                            delays[i] = BitConverter.ToSingle(bytes, i * sizeof(float)) * 1000;
                            if (Verbose)
                                myLogger.LogEvent($"{i} {delays[i]}");
                            // A NaN is logged with its four raw bytes but is still stored, and the
                            // call does not fail because of it.
                            if (Double.IsNaN(delays[i])) {
                                myLogger.LogEvent($"TimingController.GetStopwatchDelay ERROR: NaN detected {bytes[i * 4]} {bytes[i * 4 + 1]} {bytes[i * 4 + 2]} {bytes[i * 4 + 3]}");
                            }
                        }
                    }
                    else {
                        for (int i = 0; i < n; ++i) {
                            Array.Reverse(bytes, i * sizeof(float), sizeof(float));
                            delays[i] = BitConverter.ToSingle(bytes, i * sizeof(float)) * 1000;
                            if (Verbose)
                                myLogger.LogEvent($"{i} {delays[i]}");
                            if (Double.IsNaN(delays[i])) {
                                myLogger.LogEvent($"TimingController.GetStopwatchDelay ERROR: NaN detected {bytes[i * 4]} {bytes[i * 4 + 1]} {bytes[i * 4 + 2]} {bytes[i * 4 + 3]}");
                            }
                        }
                    }
                }
                catch (Exception e) {
                    myLogger.LogEvent("TimingController.GetStopwatchDelay: Exception: " + e.Message);
                    IsBusy = false;
                    return false;
                }
            }
            IsBusy = false;
            return true;
        }

        public bool EnableOutput(int channel) {
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardInBuffer();
                        mySerialPort.DiscardOutBuffer();

                        if (Verbose) {
                            myLogger.LogEvent($"set:en {channel} 1");
                        }
                        WriteToSerialPort($"set:en {channel} 1\r\n");
                        // Waits up to the read timeout for more than 2 bytes of reply, which is enough
                        // for "OK" followed by at least one more character.
                        var enableWaitStart = DateTime.UtcNow;
                        while (mySerialPort.BytesToRead <= 2) {
                            if ((DateTime.UtcNow - enableWaitStart).TotalMilliseconds > mySerialPort.ReadTimeout)
                                throw new TimeoutException();
                            Thread.Sleep(serialReadSleep);
                        }
                        // ReadExisting takes everything that has arrived by now, which can be more
                        // than the bytes that ended the wait.
                        var strRead = mySerialPort.ReadExisting().ToString();
                        if (Verbose)
                            myLogger.LogEvent(strRead);
                        IsBusy = false;

                        // Any reply containing OK counts as success, so extra text around it is
                        // accepted.
                        if (strRead.Contains(strSuccess)) {
                            return true;
                        }

                        myLogger.LogEvent($"TimingController.EnableOutput: ERROR enabling output on channel {channel} ({strRead})");
                        return false;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.EnableOutput: Exception on channel {channel}: " + e.Message);
            }
            return false;
        }

        public bool DisableOutput(int channel) {
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardInBuffer();
                        mySerialPort.DiscardOutBuffer();

                        WriteToSerialPort($"set:en {channel} 0\r\n");
                        var disableWaitStart = DateTime.UtcNow;
                        // Same wait as in EnableOutput: more than 2 bytes must arrive within
                        // ReadTimeout, polled every serialReadSleep milliseconds.
                        while (mySerialPort.BytesToRead <= 2) {
                            if ((DateTime.UtcNow - disableWaitStart).TotalMilliseconds > mySerialPort.ReadTimeout)
                                throw new TimeoutException();
                            Thread.Sleep(serialReadSleep);
                        }
                        var strRead = mySerialPort.ReadExisting().ToString();
                        if (Verbose)
                            myLogger.LogEvent(strRead);
                        IsBusy = false;

                        if (strRead.Contains(strSuccess)) {
                            return true;
                        }

                        myLogger.LogEvent("TimingController.DisableOutput: ERROR disabling output (" + strRead + ")");
                        return false;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.DisableOutput: Exception on channel {channel}: " + e.Message);
            }
            return false;
        }


        /// <summary>
        /// Waits for all 6 reply bytes but decodes only the first 4 as a little-endian Int32.
        /// </summary>
        public bool GetOutput(int channel, out int output) {
            output = 0;
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardInBuffer();
                        mySerialPort.DiscardOutBuffer();

                        WriteToSerialPort($"read:en {channel}\r\n");
                        Thread.Sleep(serialReadSleep);
                        var strRead = new byte[6];
                        int outputBytesRead = 0;
                        // SerialPort.Read can return fewer bytes than requested, so the offset
                        // advances until all 6 are in. Each Read blocks for up to ReadTimeout and
                        // throws TimeoutException if nothing arrives; the catch below turns that
                        // into false.
                        while (outputBytesRead < 6) {
                            outputBytesRead += mySerialPort.Read(strRead, outputBytesRead, 6 - outputBytesRead);
                        }
                        // BitConverter follows the host byte order here, without the endianness
                        // branch that GetStopwatchDelay uses.
                        output = BitConverter.ToInt32(strRead, 0);
                        if (Verbose)
                            myLogger.LogEvent($"{output}");
                        IsBusy = false;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.GetOutput: Exception on channel {channel}: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Both buffers are cleared before the command, and all 6 reply bytes are awaited.
        /// The value is taken as a raw integer.
        /// </summary>
        public bool GetDelay(int channel, out double delayInNanoseconds) {
            delayInNanoseconds = 0;

            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        WriteToSerialPort($"read:del {channel}\r\n");
                        Thread.Sleep(serialReadSleep);
                        var strRead = new byte[6];
                        int delayBytesRead = 0;
                        while (delayBytesRead < 6) {
                            delayBytesRead += mySerialPort.Read(strRead, delayBytesRead, 6 - delayBytesRead);
                        }
                        delayInNanoseconds = BitConverter.ToInt32(strRead, 0);
                        if (Verbose)
                            myLogger.LogEvent($"{delayInNanoseconds}");
                        IsBusy = false;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.GetDelay: Exception on channel {channel} " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Rejects an out-of-range delay before touching the port and logs the bounds. An in-range
        /// value is written as text, and success is judged only from what has arrived after
        /// serialReadSleep.
        /// </summary>
        public bool SetDelay(int channel, double delayInNanoseconds) {
            var strRead = "";

            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        if (delayInNanoseconds < MinimumDelay || delayInNanoseconds > MaximumDelay) {
                            myLogger.LogEvent($"TimingController.SetDelay ERROR: requested delay {delayInNanoseconds} not in range ({MinimumDelay};{MaximumDelay})");
                            IsBusy = false;
                            return false;
                        }

                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        // The delay is formatted with the invariant culture, so a fractional value
                        // is always sent with a dot as the decimal separator.
                        WriteToSerialPort($"set:del {channel} {delayInNanoseconds.ToString(CultureInfo.InvariantCulture)}\r\n");
                        Thread.Sleep(serialReadSleep);

                        strRead = mySerialPort.ReadExisting().ToString();
                        if (Verbose)
                            myLogger.LogEvent(strRead);
                        IsBusy = false;
                    }
                    // The OK check runs after the lock is released, on the reply that was captured
                    // inside it.
                    if (strRead.Contains(strSuccess))
                        return true;
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent("TimingController.SetDelay: Exception " + e.Message + $"({strRead}, {channel}, {delayInNanoseconds})");
            }
            return false;
        }

        /// <summary>
        /// Uses the same 6-byte read loop as GetOutput and decodes the first 4 bytes as an Int32 in
        /// host byte order.
        /// </summary>
        public bool GetFrequency(out int frequency) {
            frequency = 0;
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        WriteToSerialPort($"read:freq\r\n");
                        Thread.Sleep(serialReadSleep);
                        var strRead = new byte[6];
                        int frequencyBytesRead = 0;
                        while (frequencyBytesRead < 6) {
                            frequencyBytesRead += mySerialPort.Read(strRead, frequencyBytesRead, 6 - frequencyBytesRead);
                        }
                        frequency = BitConverter.ToInt32(strRead, 0);
                        if (Verbose)
                            myLogger.LogEvent($"{frequency}");
                        IsBusy = false;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.GetFrequency: Exception " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Follows the same text-reply pattern as SetDelay but has no range check, so any int,
        /// including zero or a negative value, is sent.
        /// </summary>
        public bool SetFrequency(int frequency) {
            var strRead = "";
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        WriteToSerialPort($"set:freq {frequency}\r\n");
                        Thread.Sleep(serialReadSleep);

                        strRead = mySerialPort.ReadExisting().ToString();
                        if (Verbose)
                            myLogger.LogEvent(strRead);
                        IsBusy = false;
                    }
                    if (strRead.Contains(strSuccess))
                        return true;
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.SetFrequency: Exception " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Both buffers are cleared before the command, so earlier pending input is not decoded
        /// as the source.
        /// </summary>
        public bool GetTriggerSource(out int source) {
            source = 0;
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        // The reply is read and decoded exactly as in GetFrequency.
                        WriteToSerialPort($"read:trig\r\n");
                        Thread.Sleep(serialReadSleep);
                        var strRead = new byte[6];
                        int sourceBytesRead = 0;
                        while (sourceBytesRead < 6) {
                            sourceBytesRead += mySerialPort.Read(strRead, sourceBytesRead, 6 - sourceBytesRead);
                        }
                        source = BitConverter.ToInt32(strRead, 0);
                        if (Verbose)
                            myLogger.LogEvent($"{source}");
                        IsBusy = false;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.GetTriggerSource: Exception " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// External trigger is source 1 and internal trigger is source 0, the only two values
        /// SetTriggerSource accepts.
        /// </summary>
        public bool SetTriggerExternal() {
            return SetTriggerSource(1);
        }

        public bool SetTriggerInternal() {
            return SetTriggerSource(0);
        }

        bool SetTriggerSource(int source) {
            var strRead = "";
            // Any other source returns false before the port is used, so IsBusy is not changed and
            // nothing is logged.
            if (source != 0 && source != 1) {
                return false;
            }
            try {
                if (Connected) {
                    lock (mySerialObject) {
                        IsBusy = true;
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.DiscardInBuffer();

                        WriteToSerialPort($"set:trig {source}\r\n");
                        Thread.Sleep(serialReadSleep);

                        strRead = mySerialPort.ReadExisting().ToString();
                        if (Verbose)
                            myLogger.LogEvent(strRead);
                        IsBusy = false;
                    }
                    if (strRead.Contains(strSuccess))
                        return true;
                }
            }
            catch (Exception e) {
                IsBusy = false;
                myLogger.LogEvent($"TimingController.SetTriggerSource: Exception " + e.Message);
            }
            return false;
        }



        /// <summary>
        /// Every command is sent through this method, so with Verbose on the log shows the exact
        /// text sent, CR LF included. The text is encoded with the ASCII encoding set in
        /// Initialize.
        /// </summary>
        private void WriteToSerialPort(string message) {
            if (Verbose) {
                myLogger.LogEvent(message);
            }
            mySerialPort.Write(message);
        }

        /// <summary>
        /// Sends a second "?" probe and splits the reply on colons. A reply of the form A:B:C gives
        /// HardwareVersion B and FirmwareVersion C. With fewer fields, the matching property keeps
        /// its earlier value, which is "N/A" by default. Trailing CR and LF are trimmed first so
        /// they do not end up in the last field.
        /// </summary>
        private void GetSerialNumber() {
            WriteToSerialPort("?\r\n");
            Thread.Sleep(serialReadSleep);

            var buffer = mySerialPort.ReadExisting().ToString().TrimEnd('\r', '\n');

            if (Verbose)
                myLogger.LogEvent(buffer);

            var pieces = buffer.Split(':').ToList();
            if (pieces.Count > 1) {
                HardwareVersion = pieces[1];
            }
            if (pieces.Count > 2) {
                FirmwareVersion = pieces[2];
            }
        }

        public void Dispose() {
            if (!Connected) {
                return;
            }
            // Clearing Connected first makes every command method skip the port afterwards, and
            // makes a second Dispose return at the check above.
            Connected = false;
            // The null-conditional covers a port that was never created because Initialize never
            // ran.
            if (mySerialPort?.IsOpen != true) {
                return;
            }
            mySerialPort.Close();
        }
    }
}
