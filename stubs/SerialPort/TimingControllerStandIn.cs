// Stands in for the timing/stopwatch controller (a device) on a pty, with its text commands ending
// in CRLF: "?" answers "timer_stopwatch:<hardware version>:<firmware version>"; "set:<name> [channel]
// <value>" stores the value and answers "OK"; "read:<name> [channel]" answers the stored value as 4
// bytes little-endian and CRLF; "set:out 1" (start) answers the stopwatch delays of Channels
// channels, the "del" values in microseconds as 4-byte floats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SerialDeviceSimulation
{
    public class TimingControllerStandIn : PtySerialDevice
    {
        private const string HardwareVersion = "HV1";
        private const string FirmwareVersion = "FW2";
        private const int Channels = 4;
        public Dictionary<string, int> Values { get; } = new Dictionary<string, int>();

        public TimingControllerStandIn()
        {
            // Compiles the reply path now: the controller reads the reply to "?" after 10 ms.
            Answer("?");
        }

        protected override byte[] Answer(string command)
        {
            if (command == "?")
                return Encoding.ASCII.GetBytes($"timer_stopwatch:{HardwareVersion}:{FirmwareVersion}\r\n");
            if (command == "set:out 1")
                return Enumerable.Range(0, Channels).SelectMany(i => BitConverter.GetBytes(Value("del " + i) / 1000f)).ToArray();
            var words = command.Split(' ');
            if (words[0].StartsWith("read:"))
                return BitConverter.GetBytes(Value(command.Substring(5))).Concat(new byte[] { 13, 10 }).ToArray();
            if (!words[0].StartsWith("set:") || words.Length < 2 || !double.TryParse(words.Last(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return Encoding.ASCII.GetBytes("ERR\r\n");
            Values[string.Join(" ", words.Take(words.Length - 1)).Substring(4)] = (int)value;
            return Encoding.ASCII.GetBytes("OK\r\n");
        }

        private int Value(string name) => Values.TryGetValue(name, out var value) ? value : 0;
    }
}
