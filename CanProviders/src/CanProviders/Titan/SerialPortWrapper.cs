/*
 * Talks to a CAN interface over one or more serial ports using a text protocol in which every
 * command is an ASCII string ending in "\r". Ports are created lazily by name and kept in a shared
 * list, so each public method first looks its port up, creating and opening it on first use.
 * OpenSerialPort closes the CAN channel and then sets bitrate, timestamps, acceptance filter and
 * mode. After that, Write sends frames as "t" commands and Read pulls one received line and parses
 * it. Every command goes through WriteReadFromSerialPort, which writes, waits for a first reply
 * byte and then reads the reply in one of three ways.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Threading;
using CanProviders.src.Titan;

namespace CanProviders.Titan
{
    public class SerialPortWrapper
    {
        public const int BaudRate = 3000000;

        /// <summary>
        /// Timeouts are in milliseconds and are copied into a port only when CreateSerialPort
        /// builds it, so changing them later does not affect ports already in the list.
        /// </summary>
        public int SerialPortReadTimeout { get; set; } = 50;

        public int SerialPortWriteTimeout { get; set; } = 50;

        public const int BufferSize = 4096;

        /// <summary>
        /// This value is looked up in the table in SetCanBitrate, where 1000 sits at index 8,
        /// giving the command "S8\r".
        /// </summary>
        public const int CanBitrate = 1000;

        private const int RepeatCount = 10;


        /// <summary>
        /// Holds one cached port per name, compared with case-sensitive string equality. Entries
        /// are added by CreateSerialPort and never removed.
        /// </summary>
        private  readonly List<SerialPort> SerialPorts;

        public SerialPortWrapper()
        {
            SerialPorts = new List<SerialPort>();
        }

        /// <summary>
        /// The CAN channel is closed before the bitrate is set, and the bitrate step is retried
        /// once. All setup steps are sent; true only when the bitrate, timestamp, filter and mode
        /// steps all succeeded.
        /// </summary>
        public bool OpenSerialPort(string serialPortName, TitanMode mode, string acceptanceCode = "000", string acceptanceMask = "000")
        {
            var serialPort = GetSerialPort(serialPortName);
            // GetSerialPort may already have opened a new port; this call reopens one that an
            // earlier ClosePort(..., true) closed.
            OpenPort(serialPort.PortName);
            if (serialPort.IsOpen)
            {
                // Sends the "C" command so the CAN channel is closed before the bitrate changes,
                // while the serial port itself stays open.
                ClosePort(serialPort, false);
                var result = SetCanBitrate(serialPort, CanBitrate);
                if (!result)
                {
                    ClosePort(serialPort, false);
                    result = SetCanBitrate(serialPort, CanBitrate);
                }
                if (result)
                {
                    result = SetTimestamp(serialPort, true);
                    result &= SetAcceptanceMask(serialPort, acceptanceMask);
                    result &= SetAcceptanceCode(serialPort, acceptanceCode);
                    result &= SetMode(serialPort, mode);
                    // The status reply is only traced and does not change the returned result.
                    GetStatus(serialPort);
                }
                return result;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends "N\r" and extracts the eight digits after a T in either case, so a reply
        /// containing T00012345 gives 12345. Eight digits always fit in an int. Returns 0 when the
        /// reply has no match.
        /// </summary>
        public int GetSerialNumber(string serialPortName)
        {
            var serialPort = GetSerialPort(serialPortName);
            var r = new Regex("T(?<serialNumber>\\d{8})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var result = WriteReadFromSerialPort("N\r", serialPort);
            if (result != null && r.IsMatch(result))
            {
                return int.Parse(r.Match(result).Groups["serialNumber"].Value);
            }
            else
            {
                Trace.WriteLine("TitanSerialWrapper.CAN_GetSerialNumber parsing error: response " + result + " ");
                return 0;
            }
        }

        /// <summary>
        /// Sends "V\r" and returns the four non-space characters after the first V, e.g. "1013"
        /// from "V1013", or an empty string when nothing matches.
        /// </summary>
        public string GetVersion(string serialPortName)
        {
            var serialPort = GetSerialPort(serialPortName);
            var r = new Regex("V(?<version>\\S{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var result = WriteReadFromSerialPort("V\r", serialPort);
            if (!r.IsMatch(result))
            {
                Trace.WriteLine("TitanSerialWrapper.CAN_GetVersion parsing error: response " + result + " ");
                return "";
            }
            else
            {
                return r.Match(result).Groups["version"].Value;
            }
        }

        /// <summary>
        /// With closeSerialPort false, only the CAN close command is sent and the serial port stays
        /// open.
        /// </summary>
        public void ClosePort(string serialPortName, bool closeSerialPort)
        {
            var serialPort = GetSerialPort(serialPortName);
            ClosePort(serialPort, closeSerialPort);
        }

        public void OpenPort(string serialPortName)
        {
            var serialPort = GetSerialPort(serialPortName);
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }
        }

        /// <summary>
        /// Creates the port on first request. Later calls with the same name return the cached
        /// instance, whether it is open or not.
        /// </summary>
        private SerialPort GetSerialPort(string serialPortName)
        {
            bool portExists = SerialPorts.Any(x => x.PortName.Equals(serialPortName));
            if (!portExists)
            {
                CreateSerialPort(serialPortName);
            }
            return SerialPorts.Where(x => x.PortName.Equals(serialPortName)).FirstOrDefault();
        }

        public bool Write(TitanMsg message, string serialPortName)
        {
            var serialPort = GetSerialPort(serialPortName);
            Trace.WriteLine("Sending message: " + BitConverter.ToString(message.Data));
            // Builds "t", then Id as at least three upper-case hex digits, then Size in decimal,
            // then every byte of Data as two hex digits. For Id 0x123, Size 2 and Data {0x0A,
            // 0xFF} this gives "t12320AFF\r". Size should match Data.Length, because Data is
            // always written in full.
            var command = "t" + message.Id.ToString("X3") + message.Size.ToString() + string.Join("", message.Data.Select(ix => ix.ToString("X2")).ToArray()) + "\r";
            Trace.WriteLine("Sending command: " + command);
            // Reads exactly two characters back, and success requires the reply to start with "z".
            var result = WriteReadFromSerialPort(command, serialPort, 2);
            if (result == null || !result.StartsWith("z"))
            {
                Trace.WriteLine("TitanSerialWrapper.CAN_Write error: command " + command + " ");
                return false;
            }
            else
            {
                return true;
            }
        }

        public int Read(string serialPortName, ref TitanMsg[] messages)
        {
            var serialPort = GetSerialPort(serialPortName);

            // Returns the number of parsed messages (0 or 1), or -1 for an acknowledgement or an
            // empty line. messages is reset first so it is empty on every path that parses
            // nothing.
            messages = new TitanMsg[0];
            try
            {
                // ReadTo strips the "\r" terminator, so an empty string means a "\r" came first;
                // one more line is then tried.
                string frame = serialPort.ReadTo("\r");
                if (string.IsNullOrEmpty(frame))
                {
                    frame = serialPort.ReadTo("\r");
                    if (string.IsNullOrEmpty(frame))
                    {
                        Trace.WriteLine("{string.empty}");
                    }
                }

                if (frame.Contains("z\r"))
                {
                    return 0;
                }
                else if (frame.Contains("\rz") || frame.Contains("z") || string.IsNullOrEmpty(frame))
                {
                    return -1;
                }
                else
                {
                    Trace.WriteLine("Frame: " + frame.Replace("\r", "{newLine}"));
                    if (ParseCanFrame(frame, out TitanMsg message))
                    {
                        messages = new TitanMsg[] { message };
                    }
                }


            }
            catch (TimeoutException exception)
            {
                // A read timeout is only traced and yields 0 with an empty array; other exceptions
                // reach the caller.
                Trace.WriteLine("TitanSerialWrapper.CAN_Read exception: " + exception.Message);
            }

            return messages.Length;
        }

        private  bool ParseCanFrame(string frame, out TitanMsg message)
        {
            message = new TitanMsg();

            // Only 25-character lines are accepted. Character 0 is not checked, 1-3 are the hex
            // id, 4 is the size digit, and data starts at 5 with two hex characters per byte. With
            // size 8 the data ends at index 20, and the remaining characters are not parsed.
            if (frame.Length != 25)
            {
                Trace.WriteLine("\rTitanSerialWrapper.ParseCanMessage: cannot parse " + frame);
                return false;
            }
            if (int.TryParse(frame.Substring(1, 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int id))
            {
                if (int.TryParse(frame.Substring(4, 1), out int size))
                {
                    // Size comes from one decimal digit, so the payload has 0 to 9 elements. A
                    // non-digit there makes the whole parse fail.
                    var data = new byte[size];

                    for (int i = 0; i < size; i++)
                    {
                        try
                        {
                            string valueString = frame.Substring(5 + (i * 2), 2);
                            data[i] = byte.Parse(valueString, NumberStyles.HexNumber);
                        }
                        catch (Exception)
                        {
                            Trace.WriteLine(string.Format("TitanSerialWrapper.ParseCanFrame exception when parsing {0}, data byte {1}", frame,
                                i));
                            return false;
                        }
                    }
                    message.Id = (uint)id;
                    message.Size = (byte)size;
                    message.Data = data;
                    return true;
                }
            }
            return false;
        }

        public  void Dispose()
        {
            // Closes and disposes every cached port without removing it from the list.
            foreach (var serialPort in SerialPorts)
            {
                serialPort.Close();
                serialPort.Dispose();
            }
        }

        private  void CreateSerialPort(string serialPortName)
        {
            // Uses 8N1 framing with no flow control, RTS and DTR asserted, ASCII text and "\r" as
            // the line terminator. The timeouts come from the properties as they stand at this
            // moment.
            var serialPort = new SerialPort(serialPortName)
            {
                BaudRate = BaudRate,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                RtsEnable = true,
                DtrEnable = true,
                NewLine = "\r",
                Encoding = Encoding.ASCII,
                ReadBufferSize = BufferSize,
                WriteBufferSize = BufferSize,
                ReadTimeout = SerialPortReadTimeout,
                WriteTimeout = SerialPortWriteTimeout
            };
            // Only an access-denied failure is caught and traced, and the port is added to the
            // list even then.
            try
            {
                serialPort.Open();
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.WriteLine("TitanSerialWrapper.CAN_Open exception: " + ex.Message);
            }
            // Drops any bytes left in the buffers from before this wrapper took the port.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();
            SerialPorts.Add(serialPort);
        }

        private bool ClosePort(SerialPort serialPort, bool closeSerialPort = true)
        {
            // readTo is false so the reply keeps its "\r", which the check below looks for; ReadTo
            // would strip it.
            var result = WriteReadFromSerialPort("C\r", serialPort, -1, false);

            if (closeSerialPort && serialPort.IsOpen)
            {
                serialPort?.Close();
            }

            // OpenSerialPort discards this result.
            if (result.Contains("\r"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

       

        /// <summary>
        /// Returns string.Empty when no reply byte arrives within ReadTimeout. Otherwise a positive
        /// bytes value reads a fixed count, readTo reads up to but not including "\r", and readTo
        /// false collects raw text that includes the "\r".
        /// </summary>
        private  string WriteReadFromSerialPort(string message, SerialPort serialPort, int bytes = -1, bool readTo = true)
        {
            WriteToSerialPort(serialPort, message);
            // Waits until at least one reply byte is buffered, up to the read timeout.
            var waitWatch = Stopwatch.StartNew();
            while (serialPort.BytesToRead == 0)
            {
                if (serialPort.ReadTimeout != SerialPort.InfiniteTimeout && waitWatch.ElapsedMilliseconds > serialPort.ReadTimeout)
                {
                    Trace.WriteLine("Read from port timeout");
                    return string.Empty;
                }
                Thread.Sleep(1);
            }
            var result = ReadFromSerialPort(serialPort, readTo, bytes);
            return result;
        }

        private  string ReadFromSerialPort(SerialPort serialPort, bool readTo, int bytes = -1)
        {

            string result;
            // Read returns what is available up to bytes, so unfilled chars stay '\0'. A lone "z"
            // reply to Write becomes "z\0" and still passes its StartsWith check.
            if (bytes > 0)
            {
                var buffer = new char[bytes];
                serialPort.Read(buffer, 0, bytes);
                result = string.Join("", buffer);
            }
            else
            {
                try
                {
                    // A ReadTo timeout is caught below and becomes string.Empty. The ReadExisting
                    // loop does not throw; it returns whatever partial text it gathered once
                    // ReadTimeout passes.
                    if (readTo)
                    {
                        result = serialPort.ReadTo("\r");
                    }
                    else
                    {
                        // Collects buffered data until a "\r" arrives or the read timeout passes.
                        result = serialPort.ReadExisting();
                        var readWatch = Stopwatch.StartNew();
                        while (!result.Contains("\r") && readWatch.ElapsedMilliseconds < serialPort.ReadTimeout)
                        {
                            Thread.Sleep(1);
                            result += serialPort.ReadExisting();
                        }
                    }
                }
                catch (TimeoutException ex)
                {
                    Trace.WriteLine("Read from port timeout");
                    return string.Empty;
                }
            }
            return result;
        }

        // Writes message to serial port
        private  void WriteToSerialPort(SerialPort serialPort, string message)
        {
            // Reopens the port if it was closed, so a command can follow ClosePort(..., true).
            OpenPort(serialPort.PortName);
            serialPort.Write(message);
        }

        // Sets CAN bitrate
        private  bool SetCanBitrate(SerialPort serialPort, int canBitrate)
        {
            var command = "S8\r";
            // The command uses the bitrate's index in this table, so 125 gives "S4\r". A bitrate
            // that is not listed keeps the default "S8\r", the same command as 1000.
            var canBitratesArray = new int[] { 10, 20, 50, 100, 125,
                    250, 500, 800, 1000 };
            for (int i = 0; i < canBitratesArray.Length; i++)
            {
                if (canBitratesArray[i] == canBitrate)
                {
                    command = string.Format("S{0}\r", i);
                }
            }
            var result = WriteReadFromSerialPort(command, serialPort, -1, false);
            // Success only means the reply contained "\r"; the rest of the reply is not inspected.
            // The other setup commands below use the same test.
            if (!result.Contains("\r"))
            {
                Trace.WriteLine(string.Format("TitanSerialWrapper.SetCanBitrate error: target bitrate {0}, command {1} ", canBitrate, command));
                return false;
            }
            else
            {
                return true;
            }
        }

        // Enables or disables timestamp before CAN messages
        private  bool SetTimestamp(SerialPort serialPort, bool isOn)
        {
            var command = isOn ? "Z1\r" : "Z0\r";
            var result = WriteReadFromSerialPort(command, serialPort, -1, false);
            if (!result.Contains("\r"))
            {
                Trace.WriteLine("TitanSerialWrapper.SetTimestamp error: command " + command + " ");
                return false;
            }
            else
            {
                return true;
            }
        }

        // Sets acceptance filter mask
        private  bool SetAcceptanceMask(SerialPort serialPort, string acceptanceMask)
        {
            // The mask is sent as given, with no length or hex check; the default "000" gives
            // "m000\r".
            var command = "m" + acceptanceMask + "\r";
            var result = WriteReadFromSerialPort(command, serialPort, -1, false);
            if (!result.Contains("\r"))
            {
                Trace.WriteLine("TitanSerialWrapper.SetAcceptanceMask error: command " + command + " ");
                return false;
            }
            else
            {
                return true;
            }
        }

        // Sets acceptance code
        private  bool SetAcceptanceCode(SerialPort serialPort, string acceptanceCode)
        {
            // Follows the same pattern as the mask, with an upper-case M prefix.
            var command = "M" + acceptanceCode + "\r";
            var result = WriteReadFromSerialPort(command, serialPort, -1, false);
            if (!result.Contains("\r"))
            {
                Trace.WriteLine("TitanSerialWrapper.SetAcceptanceCode error: command " + command + " ");
                return false;
            }
            else
            {
                return true;
            }
        }

        // Sets TitanMode
        private bool SetMode(SerialPort serialPort, TitanMode mode)
        {
            string command = null;
            switch (mode)
            {
                case TitanMode.Normal:
                    command = "O\r";
                    break;
                case TitanMode.ListenOnly:
                    command = "L\r";
                    break;
                case TitanMode.Loopback:
                    command = "Y\r";
                    break;
            }
            // A mode outside the three cases sends nothing and returns false.
            if (command != null)
            {
                var result = WriteReadFromSerialPort(command, serialPort, -1, false);
                if (!result.Contains("\r"))
                {
                    Trace.WriteLine(string.Format("TitanSerialWrapper.SetMode error: target mode {0}, command {1} ", mode, command));
                    return false;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        private  TitanStatus GetStatus(SerialPort serialPort)
        {
            // Takes the digit just before "\r", e.g. a reply ending in "3\r" selects the
            // TitanStatus member whose value is 3.
            var r = new Regex("(?<response>\\d)\\r");
            var command = "F\r";
            var result = WriteReadFromSerialPort(command, serialPort, -1, false);
            var status = TitanStatus.NoError;
            // EndsWith is stricter than the Contains test of the setup commands: any data after
            // the "\r" counts as an error.
            if (!result.EndsWith("\r"))
            {
                Trace.WriteLine("TitanSerialWrapper.GetStatus error: command " + command + " ");
                status = TitanStatus.StatusRetrieveError;
            }
            else
            {
                if (r.IsMatch(result))
                {
                    // If no member has that value, status stays NoError; if several do, the last
                    // one in enumeration order wins.
                    foreach (TitanStatus item in Enum.GetValues(typeof(TitanStatus)))
                    {
                        if ((int)item == int.Parse(r.Match(result).Groups["response"].Value))
                        {
                            status = item;
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("TitanSerialWrapper.GetStatus status parsing error: status " + result + " ");
                    status = TitanStatus.StatusRetrieveError;
                }
            }
            Trace.WriteLine(string.Format("TitanSerialWrapper.GetStatus returned status {0}", status));

            return status;
        }
    }
}
