using System;
using System.Collections.Generic;
using System.Diagnostics;
using EvmeVia.Protocols.Yadp;

namespace Examples
{
    /// <summary>
    /// 008/009 YADP: a master and a slave provider wired back to back in memory (each one's sender
    /// feeds the other's AddRawData/ProcessRawData). The slave keeps registers in a dictionary and
    /// answers set and get commands, then broadcasts a register; a provider without a peer shows the
    /// TimeOut answer. Arguments: register address in hex and an int value (default 0102 1234).
    /// </summary>
    internal static class YadpExample
    {
        public static int Run(string[] args)
        {
            var address = args.Length > 0 ? Convert.ToUInt16(args[0], 16) : (ushort)0x0102;
            var value = args.Length > 1 ? int.Parse(args[1]) : 1234;
            var master = new YadpProvider();
            var slave = new YadpProvider();
            Wire(master, slave);
            Wire(slave, master);

            var registers = new Dictionary<ushort, byte[]>();
            slave.SetRegisterCommandsReceived += (s, e) =>
            {
                foreach (var c in e.SetRegisterCommands)
                {
                    registers[c.RegisterAddress] = c.Value;
                    slave.SendResponse(new SetRegisterResponse(c.RegisterAddress, ResponseResult.Ok, c.Index, c.Volatile, c.Destination));
                }
            };
            slave.GetRegisterCommandsReceived += (s, e) =>
            {
                foreach (var c in e.GetRegisterCommands)
                {
                    var found = registers.TryGetValue(c.RegisterAddress, out var stored);
                    slave.SendResponse(GetRegisterResponse.FromCommand(c, found ? ResponseResult.Ok : ResponseResult.DoesNotExist, found ? stored : new byte[0]));
                }
            };
            master.BroadcastRegistersReceived += (s, e) =>
            {
                foreach (var b in e.BroadcastRegisters)
                {
                    Console.WriteLine($"broadcast 0x{b.RegisterAddress:X4} value {BitConverter.ToInt32(b.Value, 0)}");
                }
            };

            var command = new SetRegisterCommand(address, BitConverter.GetBytes(value));
            Console.WriteLine($"set command frame:{Utility.ConvertToHexadecimalString(command.FullPacket)}");
            var setResponse = master.SendCommand(command);
            Console.WriteLine($"set 0x{address:X4} = {value}: {setResponse.Result}");
            var getResponse = master.SendCommand(new GetRegisterCommand(address));
            var read = getResponse.Value.Length == 4 ? BitConverter.ToInt32(getResponse.Value, 0) : 0;
            Console.WriteLine($"get 0x{address:X4}: {getResponse.Result} {read}");
            Console.WriteLine($"get 0x{address + 1:X4}: {master.SendCommand(new GetRegisterCommand((ushort)(address + 1))).Result}");
            slave.SendBroadcast(new BroadcastRegister((ushort)(address + 2), BitConverter.GetBytes(value * 2)));

            var lonely = new YadpProvider { WaitTimeout = TimeSpan.FromMilliseconds(600) };
            var watch = Stopwatch.StartNew();
            var noPeer = lonely.SendCommand(new GetRegisterCommand(address));
            Console.WriteLine($"no peer: {noPeer.Result} after {watch.ElapsedMilliseconds} ms");

            return setResponse.Result == ResponseResult.Ok && getResponse.Result == ResponseResult.Ok && read == value && noPeer.Result == ResponseResult.TimeOut ? 0 : 1;
        }

        /// <summary>
        /// Every frame the sender sends arrives at the receiver at once, as a transport would deliver it.
        /// </summary>
        private static void Wire(YadpProvider sender, YadpProvider receiver)
        {
            sender.SetSendingFunction(data =>
            {
                receiver.AddRawData(data, 0, data.Length);
                receiver.ProcessRawData();
            });
        }
    }
}
