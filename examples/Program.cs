/*
 * Entry point: picks one example by the case-insensitive first argument, hands it the remaining
 * arguments and returns its result as the exit code. No argument or an unknown name prints usage
 * and returns 1.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>
    /// Runs the short example of one library part, chosen by the first argument; the rest is handed to it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Skip(1) on an empty array yields an empty array, so examples always get a non-null
            // args array.
            var rest = args.Skip(1).ToArray();
            // With no arguments the empty string matches no case and ends in the usage text.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "lanvizo": return LanvizoExample.Run(rest);
                case "datalogviewer": return DataLogViewerExample.Run(rest);
                case "software": return SoftwareExample.Run(rest);
                case "sylatec": return SylaTecExample.Run(rest);
                case "syvimex": return SyviMexExample.Run(rest);
                case "powermeters": return PowerMetersExample.Run(rest);
                case "powerscanner": return PowerScannerExample.Run(rest);
                case "carbide": return CarbideExample.Run(rest);
                case "pharos": return PharosExample.Run(rest);
                case "yadp": return YadpExample.Run(rest);
                case "propertyeditor": return PropertyEditorExample.Run(rest);
                case "mint": return MintExample.Run(rest);
                case "canproviders": return CanProvidersExample.Run(rest);
                case "evmeviahardware": return EvmeViaHardwareExample.Run(rest);
                case "ethboard": return EthBoardExample.Run(rest);
                default:
                    Console.WriteLine("usage: mono Examples.exe <part> [arguments]");
                    Console.WriteLine("parts: lanvizo, datalogviewer, software, sylatec, syvimex, powermeters, powerscanner, carbide, pharos, yadp, propertyeditor, mint, canproviders, evmeviahardware, ethboard");
                    return 1;
            }
        }
    }
}
