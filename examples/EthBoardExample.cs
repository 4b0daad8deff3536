using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using CanBusSimulation;
using CarbideLaser;
using PharosLaser;

namespace Examples
{
    /// <summary>
    /// Runs the Eth motor board stand-in for the program started with HardwareType Eth_V0 (or Mixed_V0):
    /// ethboard &lt;address&gt; &lt;program folder&gt; [firmware version] [piezo] [harpia] [carbide] [pharos]. The board
    /// listens on the address (a loopback one such as 127.0.0.12, port 80: run as root) until Enter, or, when its
    /// input is closed (started with &amp; in a script), until the script ends. The program's firmware
    /// images are the maker's files and are not shipped: images of version 4.5 are written into the
    /// program's Resources/Firmware when missing, so a board reporting an older version is updated.
    /// "piezo" and "harpia" put those CAN boards on the board's simulated bus, for Mixed_V0 ("B0"), and
    /// for Piezo_V0 and Harpia_V0 through the program's Komodo stand-in with SIMULATED_CAN_BUS_RELAY set
    /// to the address. "carbide" and "pharos" serve the Carbide and Pharos user app stand-ins on 127.0.0.1 as
    /// well, for the program's laser control (LaserControl.json).
    /// </summary>
    internal static class EthBoardExample
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ethboard <address> <program folder> [firmware version] [piezo] [harpia] [carbide] [pharos]");
                return 1;
            }
            var firmware = Path.Combine(args[1], "Resources", "Firmware");
            Directory.CreateDirectory(firmware);
            WriteImageIfMissing(Path.Combine(firmware, "EthMotorBoardFirmwareLast.bin"), 4, 5, 3000);
            WriteImageIfMissing(Path.Combine(firmware, "EthMotorBoardBootloaderLast.bin"), 4, 20, 600);
            using (var board = new EthMotorBoardStandIn(IPAddress.Parse(args[0]), 80) { FirmwareVersion = args.Length > 2 ? args[2] : "4.5.0" })
            using (Array.IndexOf(args, "carbide") > 1 ? CarbideLaserHost.Start(new CarbideExample.CarbideDevice(), typeof(CarbideExample.ICarbideDevice), EvmeVia.Hardware.Carbide.RestAPI.URLHelper.CarbideSubAPIAddress(IPAddress.Loopback)) : null)
            using (Array.IndexOf(args, "pharos") > 1 ? new PharosLaserStandIn(EvmeVia.Hardware.Pharos.RestAPI.URLHelper.PharosOnAppPort, EvmeVia.Hardware.Pharos.RestAPI.URLHelper.PharosOnAppAPIVersion) : null)
            {
                if (Array.IndexOf(args, "piezo") > 1)
                {
                    var piezo = new SimulatedCanBoard(400).Attach();
                    piezo.Registers[(2, 0)] = 0x010203;
                    piezo.Registers[(1, 0)] = 0x010000;
                    for (int i = 0; i < 4; i++)
                        piezo.Registers[(515, i)] = 0;
                    piezo.WriteAlsoSets[520] = 519;
                }
                if (Array.IndexOf(args, "harpia") > 1)
                {
                    var harpia = new SimulatedCanBoard(448).Attach();
                    harpia.Registers[(0x01, 0)] = 1234;
                    for (int i = 0; i < 4; i++)
                    {
                        harpia.Registers[(0x10, i)] = 0;
                        harpia.Registers[(0x20, i)] = 0;
                        harpia.Registers[(0x21, i)] = 3;
                    }
                    harpia.WriteAlsoSets[0x30] = 0x11;
                    harpia.WriteAlsoSets[0x31] = 0x11;
                }
                Console.WriteLine("Eth motor board stand-in on " + args[0] + ":80, firmware " + board.FirmwareVersion + "; Enter stops it");
                // A job started with & in a script reads an empty input and ignores Ctrl+C: it serves until the
                // script (its parent) ends, so it outlives the program that the script runs.
                if (Console.ReadLine() == null)
                {
                    var parent = getppid();
                    while (getppid() == parent)
                        Thread.Sleep(200);
                }
                Console.WriteLine("board name '" + board.BoardName + "', firmware " + board.FirmwareVersion + ", shutters " + string.Join(", ", board.Shutters));
            }
            return 0;
        }

        [DllImport("libc")] private static extern int getppid();

        /// <summary>
        /// A firmware image whose last four bytes carry the version (major, minor, build in bytes 2, 1, 0).
        /// </summary>
        private static void WriteImageIfMissing(string path, int major, int minor, int size)
        {
            if (File.Exists(path))
                return;
            var image = new byte[size];
            new Random(size).NextBytes(image);
            BitConverter.GetBytes((major << 16) | (minor << 8)).CopyTo(image, size - 4);
            File.WriteAllBytes(path, image);
        }
    }
}
