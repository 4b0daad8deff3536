/*
 * Request and reply shapes for raw register access, with a register value carried as a list of
 * four bytes. GetRegisterResult reuses SetRegisterResult's CommandResult text and its status
 * checks. SetRegisterParams extends the read request with the bytes to write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class GetRegisterResult : SetRegisterResult
    {
        public List<byte> Value { get; set; } = new List<byte>() { 0, 0, 0, 0};

        public Int32 ValueAsInt32
        {
            get
            {
                // Assembles the value least significant byte first: bytes 1, 8, 0, 0 give 1 + 8 *
                // 256 = 2049. A list shorter than four bytes throws ArgumentOutOfRangeException.
                return Value[0] + Value[1] * 256 + Value[2] * 256 * 256 + Value[3] * 256 * 256 * 256;
            }
        }

        public float ValuesAsFloat
        {
            get
            {
                // Reads the first four bytes as a float in the host's byte order.
                return BitConverter.ToSingle(Value.ToArray(),0);
            }
        }
    }

    public class GetRegisterParams
    {
        public int Address { get; set; }
        public int Index { get; set; }

        public GetRegisterParams(int address)
        {
            Address = address;
        }

        public GetRegisterParams()
        {
        }
    }
    public class SetRegisterParams : GetRegisterParams
    {
        public List<byte> Value { get; set; }

        public SetRegisterParams(Int32 valueAsInt)
        {
            // GetBytes produces four bytes in host byte order, e.g. 2049 gives 1, 8, 0, 0 on a
            // little-endian host. Address keeps its default of 0.
            Value = BitConverter.GetBytes(valueAsInt).ToList();
        }

        public SetRegisterParams(int address, Int32 valueAsInt)
        {
            Value = BitConverter.GetBytes(valueAsInt).ToList();
            Address = address;
        }

        public SetRegisterParams()
        {
        }
    }

    public class SetRegisterResult
    {
        public string CommandResult { get; set; }

        /// <summary>
        /// Exact, case-sensitive matches; any other text is reported as neither Ok nor Timeout.
        /// </summary>
        public bool IsOk { get { return CommandResult == "Ok"; } }
        public bool IsTimeout { get { return CommandResult == "Timeout"; } }
    }
}
