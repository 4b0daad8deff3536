/*
 * Runs the same register round trip through UniversalCanProvider for each named CAN supplier, and
 * returns 0 only when every supplier passes. Run loops over the names. RunSupplier sets up a
 * simulated board and the two helper objects, then asks CreateSupplier to connect the matching
 * supplier. It then does a set, a plain get, a get with two requests ignored and a get with every
 * retry ignored. On the normal path the supplier is disposed and the board detached before the
 * result is returned.
 */
using System;
using CanBusSimulation;
using CanProviders;
using CanProviders.Komodo;
using CanProviders.src.Titan;
using CanProviders.SysWorkXX;
using CanProviders.Topas4;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using FTD2XX_NET;
using SerialDeviceSimulation;

namespace Examples
{
    /// <summary>
    /// Register set and get through UniversalCanProvider over each CAN supplier, against a register
    /// board on the simulated bus. Argument: komodo, sysworxx, titan, eth, ethtcp or topas4 (none:
    /// all). Titan needs pty_modem_lines.so preloaded (see stubs/SerialPort).
    /// </summary>
    internal static class CanProvidersExample
    {
        /// <summary>
        /// One value serves both as the simulated board's base id and as the target of every
        /// register request, so the two always agree.
        /// </summary>
        private const int BaseId = 0x1A8;

        public static int Run(string[] args)
        {
            // With no argument all six suppliers run in this order; given names are lowercased in
            // the loop, so case does not matter.
            var names = args.Length > 0 ? args : new[] { "komodo", "sysworxx", "titan", "eth", "ethtcp", "topas4" };
            var failed = 0;
            // A false result counts as one failure, while an exception from any supplier ends the
            // whole run.
            foreach (var name in names)
                failed += RunSupplier(name.ToLowerInvariant()) ? 0 : 1;
            // Exit code is 1 whether one or several suppliers failed.
            return failed == 0 ? 0 : 1;
        }

        private static bool RunSupplier(string name)
        {
            var board = new SimulatedCanBoard(BaseId).Attach();
            // CreateSupplier uses ethBoard only for eth, ethtcp and topas4, and titan only for
            // titan; both are still created every time and are disposed when this block ends.
            using (var ethBoard = new EthMotorBoardStandIn())
            using (var titan = new TitanAdapterStandIn())
            {
                var supplier = CreateSupplier(name, ethBoard, titan);
                using (var can = new UniversalCanProvider(supplier))
                {
                    // Writes 1234 to register 0x101, index 0, and waits for the answer; Item1 is
                    // the success flag checked at the end.
                    var set = can.SetRegisterAndWaitForResponseAsUint(BaseId, 0x101, 0, 1234);
                    var get = can.GetRegisterAsUint(BaseId, 0x101, 0);
                    // The board ignores the next two requests; the pass check expects this get
                    // still to read 1234, so the provider's retries must cover two lost requests.
                    board.IgnoreRequests = 2;
                    var retried = can.GetRegisterAsUint(BaseId, 0x101, 0);
                    // With as many ignored requests as GetRegisterRetries, the pass check expects
                    // Item1 to be false.
                    board.IgnoreRequests = can.GetRegisterRetries;
                    var unanswered = can.GetRegisterAsUint(BaseId, 0x101, 0);
                    Console.WriteLine($"{name}: connected {supplier.Connected}; set 0x101 = 1234: {set.Item1}; get: {get.Item1} {get.Item2}; "
                        + $"get with 2 requests unanswered: {retried.Item1} {retried.Item2}; get with all {can.GetRegisterRetries} unanswered: {unanswered.Item1}");
                    supplier.Dispose();
                    board.Detach();
                    // Passes only when the set succeeded, both answered gets read 1234 and the
                    // fully ignored get reported failure.
                    return set.Item1 && get.Item2 == 1234 && retried.Item2 == 1234 && !unanswered.Item1;
                }
            }
        }

        /// <summary>
        /// komodo, sysworxx and titan connect to the first entry of their own GetAvailableDevices
        /// list; an unknown name throws ArgumentException.
        /// </summary>
        private static ICyvotraCanSupplier CreateSupplier(string name, EthMotorBoardStandIn ethBoard, TitanAdapterStandIn titan)
        {
            switch (name)
            {
                case "komodo":
                    var komodo = new KomodoUsb2Can();
                    komodo.Connect(komodo.GetAvailableDevices()[0].Id);
                    return komodo;
                case "sysworxx":
                    var sysWorXx = new SysWorXxSupplier();
                    sysWorXx.Connect(sysWorXx.GetAvailableDevices()[0].Id);
                    return sysWorXx;
                case "titan":
                    // Added before the wrapper is created, so the device list queried next
                    // includes a device on titan's port.
                    FTDI.AttachedDevices.Add(new FTDI.SimulatedDevice { SerialNumber = "TI000001", Description = "USB to CAN bus adapter", ComPort = titan.PortName });
                    var titanCan = new TitanUSBToCanWrapper();
                    titanCan.Connect(titanCan.GetAvailableDevices()[0].Id);
                    return titanCan;
                case "eth":
                case "ethtcp":
                    // A board that does not answer over UDP is reached over TCP.
                    ethBoard.AnswersUdp = name == "eth";
                    var eth = new CanProviders.EthMotorBoardSupplier.EthMotorBoardSupplier(EthMotorBoard.LoadDevice(ethBoard.Address));
                    eth.Connect(0);
                    return eth;
                case "topas4":
                    // The Topas4 server passes the command on to the Eth board, as its MotorBoardPassTrough does.
                    var client = new EthMotorBoardClient("127.0.0.1", ethBoard.Port, false) { CanReadTimeout = 100 };
                    var topas4 = new EthBoardViaTopas4(1, command =>
                    {
                        try
                        {
                            // TargetFound is true only for target "1", the same id given to the
                            // constructor and to Connect.
                            return new PassTroughCommandReponse { Reponse = client.SendAndReceive(command.Command), TargetFound = command.Target == "1" };
                        }
                        catch (Exception)
                        {
                            // Any send or receive error is turned into a null response rather than
                            // thrown.
                            return null;
                        }
                    });
                    topas4.Connect(1);
                    return topas4;
                default:
                    throw new ArgumentException("Unknown supplier " + name);
            }
        }
    }
}
