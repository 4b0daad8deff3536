/*
 * Replaces the "auto" address of Ethernet motor boards with a fixed IPv4 address, chosen from a
 * built-in table by this installation's serial number and the board's index. Only boards that at
 * least one Eth_V0 motor points at, and whose address is the exact text "auto", are considered.
 * For each such board the matching table address is probed once through UdpServiceFinder. The
 * board's address is rewritten only if that probe returns an entry with an address. It reads
 * HardwareConfiguration and GeneralConfiguration.SerialNumber and changes MotorBoards entries in
 * place, so both must be loaded before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Mint.Abstractions.Services;
using Mint.Configuration;
using Mint.Sensing;
using Mint.Services;
using Mint.Tools.MoveMotorSometimes;
using Mint.TrayNotification;
using Serilog;
using UdpLocatorV2;

namespace Mint
{
    partial class MintServer : IDisposable, IWavelengthControlInputs, IFullMotorsAccess, IOpticalConfiguration,
                               IExternalNetworkServicesInputs, IOpticalConfigurationManagers, IMotorAndCalibrationChangesSync,
                               IPowerMetersServiceInjection, IAmbientSensorsServiceInjection, IPowerFeedbacksServiceInjection, IShutterInterlockControllerInputs,
                                ITelemetryMetricCollectorInputs, IShutterOpenHoursCounterInputs, IMoveMotorSometimesServiceInjection, INotificationIconInjection
    {
        /// <summary>
        /// Works in three stages: build the lookup table, select the candidate boards from the
        /// hardware configuration, then look up, probe and maybe rewrite each candidate in turn. A
        /// board whose lookup, parse or probe fails keeps "auto", so running this on a system with
        /// no table entry changes nothing. A board that was already patched no longer reads "auto",
        /// so it is skipped if the method runs again.
        /// </summary>
        void PatchAutoAddresesForMotorBoards()
        {
            // Each entry ties a system serial number (SN) and a motor board index (Index) to one
            // address (IP). One serial can have several entries, one per board index, each with
            // its own address. The lookup below compares SN and Index only and takes the first hit
            // in list order, so the position of an entry matters if two entries share both keys.
            // SN is compared with ordinal string equality, which is case-sensitive and counts
            // whitespace: a serial differing only in letter case or a trailing space is a separate
            // key. Supporting a new system means adding one entry per auto-addressed board index.
            var patches = new List<EthBoardAddressPatch>
            {
                new EthBoardAddressPatch(){SN="P00002",IP="10.1.12.12",Index=1},
                new EthBoardAddressPatch(){SN="TEST001",IP="10.1.12.13",Index=1},
                new EthBoardAddressPatch(){SN="TEST001",IP="10.1.12.14",Index=2},
                new EthBoardAddressPatch(){SN="TEST001",IP="10.1.12.15",Index=3},
                new EthBoardAddressPatch(){SN="TEST001",IP="10.1.12.16",Index=4},
                new EthBoardAddressPatch(){SN="TEST002",IP="10.1.12.17",Index=1},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.18",Index=1},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.19",Index=2},

                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.20",Index=3},
                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.21",Index=4},
                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.22",Index=5},
                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.23",Index=6},
                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.24",Index=7},
                new EthBoardAddressPatch(){SN="TEST002",IP="10.1.12.25",Index=3},
                new EthBoardAddressPatch(){SN="TEST002",IP="10.1.12.26",Index=4},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.27",Index=3},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.28",Index=4},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.29",Index=6},
                new EthBoardAddressPatch(){SN="TEST003",IP="10.1.12.30",Index=7},
                new EthBoardAddressPatch(){SN="P21548",IP="10.1.12.31",Index=1},
                new EthBoardAddressPatch(){SN="CTP19362-Demo-1111",IP="10.1.12.32",Index=8},
                new EthBoardAddressPatch(){SN="P21544",IP="10.1.12.33",Index=2},
                new EthBoardAddressPatch(){SN="P21544",IP="10.1.12.34",Index=1},
                new EthBoardAddressPatch(){SN="SATAN",IP="10.1.12.35",Index=2},
                new EthBoardAddressPatch(){SN="Arizona6",IP="10.1.12.36",Index=1},
                new EthBoardAddressPatch(){SN="Arizona12",IP="10.1.12.37",Index=1},

                new EthBoardAddressPatch(){SN="P12456",IP="10.1.12.242",Index=2},
                new EthBoardAddressPatch(){SN="TEST005",IP="10.1.242.12",Index=2},
                new EthBoardAddressPatch(){SN="TEST005",IP="10.1.243.12",Index=3},
                new EthBoardAddressPatch(){SN="TEST006",IP="10.1.243.13",Index=3},
                new EthBoardAddressPatch(){SN="TEST006",IP="10.1.12.38",Index=4},
                new EthBoardAddressPatch(){SN="P21559",IP="10.1.12.39",Index=1},
                new EthBoardAddressPatch(){SN="P21550",IP="10.1.12.40",Index=1},
                new EthBoardAddressPatch(){SN="P21566",IP="10.1.12.41",Index=1},
                new EthBoardAddressPatch(){SN="P21566",IP="10.1.12.42",Index=2},
                new EthBoardAddressPatch(){SN="PMK008",IP="10.1.12.43",Index=1},
                new EthBoardAddressPatch(){SN="SYLOS3",IP="10.1.12.44",Index=1},
                new EthBoardAddressPatch(){SN="CR21010",IP="10.1.12.45",Index=1},
                new EthBoardAddressPatch(){SN="CR21010",IP="10.1.12.46",Index=2},
                new EthBoardAddressPatch(){SN="CR21010",IP="10.1.12.47",Index=3},
                new EthBoardAddressPatch(){SN="SYLOS3B",IP="10.1.12.48",Index=1},
                new EthBoardAddressPatch(){SN="MBOX6",IP="10.1.12.49",Index=1},
                new EthBoardAddressPatch(){SN="P21551",IP="10.1.12.50",Index=1},
                new EthBoardAddressPatch(){SN="MBOX6",IP="10.1.12.51",Index=2},
                new EthBoardAddressPatch(){SN="CR21011",IP="10.1.12.52",Index=1},
                new EthBoardAddressPatch(){SN="CR21011",IP="10.1.12.53",Index=2},
                new EthBoardAddressPatch(){SN="CR21011",IP="10.1.12.54",Index=3},
                new EthBoardAddressPatch(){SN="P21568",IP="10.1.12.55",Index=1},
                new EthBoardAddressPatch(){SN="P21540",IP="10.1.12.56",Index=1},
                new EthBoardAddressPatch(){SN="P21562",IP="10.1.12.57",Index=1},
                new EthBoardAddressPatch(){SN="P21568",IP="10.1.12.58",Index=2},
                new EthBoardAddressPatch(){SN="P21547",IP="10.1.12.59",Index=1},
                new EthBoardAddressPatch(){SN="P21547",IP="10.1.12.60",Index=2},
                new EthBoardAddressPatch(){SN="P21553",IP="10.1.12.61",Index=1},
                new EthBoardAddressPatch(){SN="P21542",IP="10.1.12.62",Index=1},
                new EthBoardAddressPatch(){SN="P21542",IP="10.1.12.63",Index=2},
                new EthBoardAddressPatch(){SN="P21496",IP="10.1.12.64",Index=1},
                new EthBoardAddressPatch(){SN="51851",IP="10.1.12.65",Index=1},
                new EthBoardAddressPatch(){SN="P21533",IP="10.1.12.66",Index=1},
                new EthBoardAddressPatch(){SN="P21533",IP="10.1.12.67",Index=2},
                new EthBoardAddressPatch(){SN="P21563",IP="10.1.12.68",Index=1},
                new EthBoardAddressPatch(){SN="P21561",IP="10.1.12.69",Index=1},
                new EthBoardAddressPatch(){SN="P20459",IP="10.1.12.70",Index=1},
                new EthBoardAddressPatch(){SN="P20460 ",IP="10.1.12.71",Index=1},
                new EthBoardAddressPatch(){SN="MM1",IP="10.1.12.72",Index=1},
                new EthBoardAddressPatch(){SN="P21568",IP="10.1.12.73",Index=3},
                new EthBoardAddressPatch(){SN="P21573",IP="10.1.12.74",Index=1},
                new EthBoardAddressPatch(){SN="EPP20002",IP="10.1.12.75",Index=1},
                new EthBoardAddressPatch(){SN="P21558",IP="10.1.12.76",Index=1},
                new EthBoardAddressPatch(){SN="P21539",IP="10.1.12.77",Index=1},
                new EthBoardAddressPatch(){SN="P215391",IP="10.1.12.78",Index=2},
                new EthBoardAddressPatch(){SN="P215391",IP="10.1.12.79",Index=1},
                new EthBoardAddressPatch(){SN="P21539",IP="10.1.12.80",Index=2},
                new EthBoardAddressPatch(){SN="552O1",IP="10.1.12.81",Index=1},
                new EthBoardAddressPatch(){SN="P21572",IP="10.1.12.82",Index=1},
                new EthBoardAddressPatch(){SN="P21564",IP="10.1.12.83",Index=1},
                new EthBoardAddressPatch(){SN="P21564",IP="10.1.12.84",Index=2},
                new EthBoardAddressPatch(){SN="P21565",IP="10.1.12.85",Index=1},
                new EthBoardAddressPatch(){SN="P21547",IP="10.1.12.86",Index=3},
                new EthBoardAddressPatch(){SN="P21567",IP="10.1.12.87",Index=1},
                new EthBoardAddressPatch(){SN="P21567",IP="10.1.12.88",Index=2},
                new EthBoardAddressPatch(){SN="EPP21005",IP="10.1.12.89",Index=1},
                new EthBoardAddressPatch(){SN="GM1",IP="10.1.12.90",Index=1},
                new EthBoardAddressPatch(){SN="435N11",IP="10.1.12.91",Index=1},
                new EthBoardAddressPatch(){SN="435N11",IP="10.1.12.92",Index=2},
                new EthBoardAddressPatch(){SN="P20457",IP="10.1.12.93",Index=1},
                new EthBoardAddressPatch(){SN="P20457",IP="10.1.12.94",Index=2},
                new EthBoardAddressPatch(){SN="P21577",IP="10.1.12.95",Index=1},
                new EthBoardAddressPatch(){SN="P21569",IP="10.1.12.96",Index=1},
                new EthBoardAddressPatch(){SN="P21582",IP="10.1.12.97",Index=1},
                new EthBoardAddressPatch(){SN="P21588",IP="10.1.12.98",Index=1},
                new EthBoardAddressPatch(){SN="P21564",IP="10.1.12.99",Index=3},
                new EthBoardAddressPatch(){SN="P19VID2",IP="10.1.12.100",Index=1},
                new EthBoardAddressPatch(){SN="P21590",IP="10.1.12.101",Index=1},
                new EthBoardAddressPatch(){SN="CR21009",IP="10.1.12.102",Index=1},
                new EthBoardAddressPatch(){SN="CR21009",IP="10.1.12.103",Index=2},
                new EthBoardAddressPatch(){SN="CR21009",IP="10.1.12.104",Index=3},
                new EthBoardAddressPatch(){SN="CR19004",IP="10.1.12.105",Index=1},
                new EthBoardAddressPatch(){SN="CR19004",IP="10.1.12.106",Index=2},
                new EthBoardAddressPatch(){SN="CR18001",IP="10.1.12.107",Index=1},
                new EthBoardAddressPatch(){SN="CR18001",IP="10.1.12.108",Index=2},
                new EthBoardAddressPatch(){SN="CR18001",IP="10.1.12.109",Index=3},
                new EthBoardAddressPatch(){SN="EPP21002",IP="10.1.12.110",Index=1},
                new EthBoardAddressPatch(){SN="P21560",IP="10.1.12.111",Index=1},
                new EthBoardAddressPatch(){SN="P21560",IP="10.1.12.112",Index=2},
                new EthBoardAddressPatch(){SN="CR19006",IP="10.1.12.113",Index=1},
                new EthBoardAddressPatch(){SN="CR19006",IP="10.1.12.114",Index=2},
                new EthBoardAddressPatch(){SN="CR19006",IP="10.1.12.115",Index=3},
                new EthBoardAddressPatch(){SN="P21576",IP="10.1.12.116",Index=1},
                new EthBoardAddressPatch(){SN="P21575",IP="10.1.12.117",Index=1},
                new EthBoardAddressPatch(){SN="P21580",IP="10.1.12.118",Index=1},
                new EthBoardAddressPatch(){SN="P21580",IP="10.1.12.119",Index=2},
                new EthBoardAddressPatch(){SN="P21600",IP="10.1.12.120",Index=1},
                new EthBoardAddressPatch(){SN="18244",IP="10.1.12.121",Index=4},
                new EthBoardAddressPatch(){SN="18244",IP="10.1.12.122",Index=5},
                new EthBoardAddressPatch(){SN="18244",IP="10.1.12.123",Index=2},
                new EthBoardAddressPatch(){SN="P21591",IP="10.1.12.124",Index=1},
                new EthBoardAddressPatch(){SN="P21592",IP="10.1.12.125",Index=1},
                new EthBoardAddressPatch(){SN="P20390",IP="10.1.12.126",Index=1},
                new EthBoardAddressPatch(){SN="P20390",IP="10.1.12.127",Index=2},
                new EthBoardAddressPatch(){SN="P20391",IP="10.1.12.128",Index=1},
                new EthBoardAddressPatch(){SN="P20391",IP="10.1.12.129",Index=2},
                new EthBoardAddressPatch(){SN="CR19004",IP="10.1.12.130",Index=3},
                new EthBoardAddressPatch(){SN="P21601-A",IP="10.1.12.131",Index=1},
                new EthBoardAddressPatch(){SN="OPERATOR1",IP="10.1.12.132",Index=1},
                new EthBoardAddressPatch(){SN="P21581",IP="10.1.12.133",Index=1},
                new EthBoardAddressPatch(){SN="PA1581",IP="10.1.12.134",Index=1},
                new EthBoardAddressPatch(){SN="PX",IP="10.1.12.135",Index=1},
                new EthBoardAddressPatch(){SN="D21005",IP="10.1.12.136",Index=2},
                new EthBoardAddressPatch(){SN="P21515",IP="10.1.12.137",Index=1},
                new EthBoardAddressPatch(){SN="NoSn1",IP="10.1.12.138",Index=1},
                new EthBoardAddressPatch(){SN="TEST1",IP="10.1.12.139",Index=1},
                new EthBoardAddressPatch(){SN="P21554",IP="10.1.12.140",Index=1},
                new EthBoardAddressPatch(){SN="P21598",IP="10.1.12.141",Index=1},
                new EthBoardAddressPatch(){SN="CR21008",IP="10.1.12.142",Index=1},
                new EthBoardAddressPatch(){SN="CR21008",IP="10.1.12.143",Index=2},
                new EthBoardAddressPatch(){SN="CR21008",IP="10.1.12.144",Index=3},
                new EthBoardAddressPatch(){SN="P21583",IP="10.1.12.145",Index=1},
                new EthBoardAddressPatch(){SN="PA1583",IP="10.1.12.146",Index=1},
                new EthBoardAddressPatch(){SN="LS_board",IP="10.1.12.147",Index=1},
                new EthBoardAddressPatch(){SN="LS-BOARD",IP="10.1.12.148",Index=1},
                new EthBoardAddressPatch(){SN="D21007",IP="10.1.12.149",Index=1},
                new EthBoardAddressPatch(){SN="MBOX6_2",IP="10.1.12.150",Index=1},
                new EthBoardAddressPatch(){SN="D21006",IP="10.1.12.151",Index=1},
                new EthBoardAddressPatch(){SN="D21008",IP="10.1.12.152",Index=1},
                new EthBoardAddressPatch(){SN="SC-211794",IP="10.1.12.153",Index=1},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.154",Index=1},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.155",Index=2},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.156",Index=3},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.157",Index=4},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.158",Index=5},
                new EthBoardAddressPatch(){SN="P21514",IP="10.1.12.159",Index=6},
                new EthBoardAddressPatch(){SN="P20C01",IP="10.1.12.160",Index=1},
                new EthBoardAddressPatch(){SN="P21591",IP="10.1.12.161",Index=2},
                new EthBoardAddressPatch(){SN="P20C03",IP="10.1.12.162",Index=1},
                new EthBoardAddressPatch(){SN="P20C02",IP="10.1.12.163",Index=1},
                new EthBoardAddressPatch(){SN="P20C02",IP="10.1.12.164",Index=2},
                new EthBoardAddressPatch(){SN="Tester1989",IP="10.1.12.165",Index=1},
                new EthBoardAddressPatch(){SN="P21578",IP="10.1.12.166",Index=1},
                new EthBoardAddressPatch(){SN="BeamSteering-Tester",IP="10.1.12.167",Index=3},
                new EthBoardAddressPatch(){SN="TestBox1",IP="10.1.12.168",Index=3},
                new EthBoardAddressPatch(){SN="R21124",IP="10.1.12.169",Index=1},
                new EthBoardAddressPatch(){SN="P21591",IP="10.1.12.170",Index=3},
                new EthBoardAddressPatch(){SN="P21515",IP="10.1.12.171",Index=2},
                new EthBoardAddressPatch(){SN="D21005",IP="10.1.12.172",Index=1},
                new EthBoardAddressPatch(){SN="P21515",IP="10.1.12.173",Index=3},
                new EthBoardAddressPatch(){SN="552O2",IP="10.1.12.174",Index=1},
                new EthBoardAddressPatch(){SN="552O2",IP="10.1.12.175",Index=2},
                new EthBoardAddressPatch(){SN="P21589",IP="10.1.12.176",Index=2},
                new EthBoardAddressPatch(){SN="P21584",IP="10.1.12.177",Index=1},
                new EthBoardAddressPatch(){SN="P21589",IP="10.1.12.178",Index=1},
                new EthBoardAddressPatch(){SN="Mbox6",IP="10.1.12.179",Index=1},
                new EthBoardAddressPatch(){SN="P21587",IP="10.1.12.180",Index=1},
                new EthBoardAddressPatch(){SN="P21603",IP="10.1.12.181",Index=1},
                new EthBoardAddressPatch(){SN="P21603",IP="10.1.12.182",Index=2},
                new EthBoardAddressPatch(){SN="P21603",IP="10.1.12.183",Index=3},
                new EthBoardAddressPatch(){SN="P21593",IP="10.1.12.184",Index=1},
                new EthBoardAddressPatch(){SN="P21592",IP="10.1.12.185",Index=2},
                new EthBoardAddressPatch(){SN="P21586",IP="10.1.12.186",Index=1},
                new EthBoardAddressPatch(){SN="P21611",IP="10.1.12.187",Index=1},
                new EthBoardAddressPatch(){SN="P21611",IP="10.1.12.188",Index=2},
                new EthBoardAddressPatch(){SN="552O3",IP="10.1.12.189",Index=1},
                new EthBoardAddressPatch(){SN="P21596",IP="10.1.12.190",Index=1},
                new EthBoardAddressPatch(){SN="P21592",IP="10.1.12.191",Index=3},
                new EthBoardAddressPatch(){SN="P21594",IP="10.1.12.192",Index=1},
                new EthBoardAddressPatch(){SN="P21595",IP="10.1.12.193",Index=1},
                new EthBoardAddressPatch(){SN="PMK009",IP="10.1.12.194",Index=1},
                new EthBoardAddressPatch(){SN="PMK009",IP="10.1.12.195",Index=2},
                new EthBoardAddressPatch(){SN="P21599",IP="10.1.12.196",Index=1},
                new EthBoardAddressPatch(){SN="P21601",IP="10.1.12.197",Index=1},
                new EthBoardAddressPatch(){SN="P21601",IP="10.1.12.198",Index=2},
                new EthBoardAddressPatch(){SN="test11",IP="10.1.12.199",Index=1},
                new EthBoardAddressPatch(){SN="TEST021",IP="10.1.12.200",Index=3},
                new EthBoardAddressPatch(){SN="P21609",IP="10.1.12.201",Index=1},
                new EthBoardAddressPatch(){SN="P21606",IP="10.1.12.202",Index=1},
                new EthBoardAddressPatch(){SN="Elmwood",IP="10.1.12.203",Index=1},
                new EthBoardAddressPatch(){SN="P21610",IP="10.1.12.204",Index=1},

            };

            // Keeps a board only if at least one configured motor has HardwareType Eth_V0 and
            // refers to the board through MotorBoardIndex. Example: with boards at indices 1, 2
            // and 3, and Eth_V0 motors on boards 1 and 3 only, boards 1 and 3 remain. Board 2 is
            // left alone even if its address is "auto". The query is lazy, so it is evaluated when
            // the loop below enumerates it, not here.
            var autoAddressBoards = HardwareConfiguration.MotorBoards.Where(d =>
                        HardwareConfiguration.Motors.Any(m => m.HardwareType == MotorsHardwareType.Eth_V0 && m.MotorBoardIndex == d.Index));

            // Only the exact, case-sensitive string "auto" qualifies, so a board with any other
            // spelling or a fixed address is never touched. ToList takes a snapshot of the
            // matching boards before the loop, so the set being walked is fixed before any Address
            // is rewritten inside it.
            foreach (var item in autoAddressBoards.Where(d => d.Address == "auto").ToList())
            {
                // Looks up the entry whose SN equals this installation's serial number and whose
                // Index equals the current board's Index. Example: if the table holds three
                // entries for the running serial with indices 1, 2 and 3, a board with Index 2
                // picks the second of them. With no matching entry the result is null, and the
                // board keeps "auto" without any log line.
                var patch = patches.FirstOrDefault(d => d.SN == GeneralConfiguration.SerialNumber && d.Index == item.Index);

                // Both conditions must hold before any network activity. A missing entry, or a
                // table string that is not a valid IP address, skips the board silently and leaves
                // its address as "auto".
                if (patch != null && IPAddress.TryParse(patch.IP, out var address))
                {
                    // A new peer description object is created for each board and passed to the
                    // finder together with the candidate address.
                    var finder = new EthMotorBoardPeerDescription();
                    // The candidate list holds exactly one address, the one taken from the
                    // matching table entry, so only that address is offered to the finder.
                    var addresses = new List<IPAddress> { IPAddress.Parse(patch.IP) };

                    // The returned collection is inspected on the very next line, so the loop
                    // waits for this call on each board before it moves on to the next. With
                    // several auto boards, the calls run one after another.
                    var foundIpAddresses = UdpServiceFinder.Find(finder, addresses, 500);

                    // The board counts as present only if at least one returned entry carries a
                    // non-null Address. An empty result, or entries that all have a null Address,
                    // fall through to the else branch.
                    if (foundIpAddresses.Any(d => d.Address != null))
                    {
                        // Logged at debug level just before the change, so the log shows which
                        // address replaced "auto".
                        Log.Debug("patching Eth motor board address from auto to " + patch.IP);
                        // item is the same object held in HardwareConfiguration.MotorBoards,
                        // because the Where and ToList above pass references along and do not copy
                        // the boards. Anything that reads the board configuration after this
                        // method returns sees the patched address instead of "auto".
                        item.Address = patch.IP;
                    }
                    else
                    {
                        // Nothing is changed on this path, and the board keeps "auto". The debug
                        // line records which address was tried, so a board that was offline when
                        // this ran can be told apart from a system that has no table entry at all.
                        Log.Debug("possible patc for eth motor board address auto to " + patch.IP + " was not applied because board not found.");
                    }
                }
                
                
            }
        }
    }
}
