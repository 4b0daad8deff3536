// Stands in for the Titan USB-to-CAN adapter (a device) on a pty, with its ASCII command set: C, S0-S8,
// Z0/Z1, m/M, O/L/Y and the like answer CR; F the status "F00"; N the serial number "T" + 8
// digits; V the version "V" + 4 characters; "tIIIL<data>" acknowledges "z" and puts the frame on the
// simulated CAN bus (SimulatedCanBoard), whose replies follow as "tIIIL<data>" with a 4-digit
// timestamp when Z1 is set. Unknown commands answer BEL.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using CanBusSimulation;

namespace SerialDeviceSimulation
{
    public class TitanAdapterStandIn : PtySerialDevice
    {
        public int SerialNumber { get; } = 1234;
        private const string Version = "1013";
        private bool Timestamps;

        protected override byte[] Answer(string command)
        {
            var reply = "\a";
            if (command.Length == 0)
                return null;
            else if ("CSmMOLY".Contains(command[0]))
                reply = "\r";
            else if (command[0] == 'Z')
            {
                Timestamps = command == "Z1";
                reply = "\r";
            }
            else if (command == "F")
                reply = "F00\r";
            else if (command == "N")
                reply = $"T{SerialNumber:D8}\r";
            else if (command == "V")
                reply = "V" + Version + "\r";
            else if (command[0] == 't' && command.Length >= 5)
            {
                var id = int.Parse(command.Substring(1, 3), NumberStyles.HexNumber);
                var data = Enumerable.Range(0, command[4] - '0').Select(i => byte.Parse(command.Substring(5 + i * 2, 2), NumberStyles.HexNumber)).ToArray();
                reply = "z\r" + string.Concat(SimulatedCanBoard.Transmit(id, data).Select(frame => "t" + frame.Item1.ToString("X3") + frame.Item2.Length
                    + string.Concat(frame.Item2.Select(b => b.ToString("X2"))) + (Timestamps ? (Environment.TickCount % 60000).ToString("X4") : "") + "\r"));
            }
            return Encoding.ASCII.GetBytes(reply);
        }
    }
}
