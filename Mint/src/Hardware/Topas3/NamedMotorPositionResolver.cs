/*
 * Gives a motor a display name from the wavelength ranges and interaction types it is used for;
 * the result is a hard-coded position such as In/Out, or a wavelength-separator entry from the WS
 * table. ResolveName first asks the Topas or Orpheus rules for a hard-coded entry per point, and
 * accepts the most frequent one if it covers more than 49% of points. Failing that, and only for
 * names containing "WS" or "WHEEL", each WS entry of the same device is scored by
 * MatchInteractionRange and the best one is returned if it reaches 5.8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using Mint.Configuration;

namespace Mint.Hardware.Topas3
{
    internal static class NamedMotorPositionResolver
    {
        /// <summary>
        /// Scores how well the input points fall inside entry.Range; the score is 0 when every
        /// point is less than 10% inside, otherwise 10 times the share of points more than 55%
        /// inside, plus those points' ratios.
        /// </summary>
        private static double MatchInteractionRange(WSNamingDataInput input, WSNamingEntry entry)
        {
            // Each ratio is the overlap's Diff over the point's own Diff, so 1 means fully inside;
            // values of zero or below become 0.
            var ratios = input.Points.Select(x => x.Input.FindIntersection(entry.Range).Diff / x.Input.Diff).Select(x => x <= 0 ? 0 : x).ToList();

            var lowOut = ratios.Count(x => x < 0.1);
            var highIn = ratios.Count(x => x > 0.55);

            var diff = Math.Abs(input.Points.FirstOrDefault().Input.To - 3000d);
            // Also covers an empty point list, since 0 low points equals a count of 0.
            if (lowOut == ratios.Count)
                return 0d;

            // Example with ratios 1, 0.8, 0.3 and 0: two exceed 0.55, so 10 * 2/4 + 1.8 = 6.8,
            // which clears the 5.8 cutoff in ResolveName; with three points and ratios 0.9, 0.2, 0
            // it is 3.33 + 0.9 = 4.23 and fails.
            return 10 * ((double)highIn / ratios.Count()) + ratios.Where(x => x > 0.55).Sum();
           
        }

        /// <summary>
        /// Sorts long names by looking them up in WS: known names go in ascending order of their
        /// range's lower bound, and names not found in WS go after known ones.
        /// </summary>
        public class WSNameOrderer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                if (a == b)
                {
                    return 0;
                }
                // Each access to WS builds a new list, so each comparison builds it twice.
                var first = WS.FirstOrDefault(x => x.LongName == a);
                var second = WS.FirstOrDefault(x => x.LongName == b);
                if (first != null && second != null)
                {
                    if (first.Range.From > second.Range.From)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }

                }
                else if (first != null && second == null)
                {
                    // Only a is in the table, so it sorts first.
                    return -1;
                }
                else if (first == null)
                {
                    // a is unknown, so it sorts after b whether or not b is known.
                    return 1;
                }

                return 1;

            }
        }

        /// <summary>
        /// Wavelength-separator table: range, long name, short name and device; neighbouring ranges
        /// overlap, so a point can partly match two entries and the score decides. Table order also
        /// breaks score ties in ResolveName, since OrderByDescending keeps input order for equal
        /// keys.
        /// </summary>
        static List<WSNamingEntry> WS => new List<WSNamingEntry>()
        {
            new WSNamingEntry(new DoubleRange(1110d, 1600d), "WS1 1110-1600",   "WS1",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(955d, 1150d),  "WS2 955-1150",    "WS2",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(720d, 970d ),  "WS3 720-970",     "WS3",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(530d, 730d ),  "WS4 530-730",     "WS4",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(410d, 540d ),  "WS5 410-540",     "WS5",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(345d, 420d ),  "WS6 345-420",     "WS6",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(275d, 350d ),  "WS7 275-350",     "WS7",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(230d, 290d ),  "WS8 230-290",     "WS8",  DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(210d, 230d ),  "WS91 210-230",    "WS91", DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(190d, 210d ),  "WS92 190-210",    "WS92", DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(1600d, 2100d), "WS11 1600-2100",  "WS11", DeviceType.Topas),
            new WSNamingEntry(new DoubleRange(1900d, 2600d), "WS12 1900-2600",  "WS12", DeviceType.Topas),

            new WSNamingEntry(new DoubleRange(1970d, 3000d), "WSO1 1970-2600",  "WS 1", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(1550d, 1970d), "WSO2 1550-1970",  "WS 2", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(1385d, 1550d), "WSO3 1385-1550",  "WS 3", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(1030d, 1385d), "WSO4 1030-1385",  "WS 4", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(755d, 1030d ), "WSO5 755-1030",   "WS 5", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(600d, 765d  ), "WSO6 600-765",    "WS 6", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(460d, 610d  ), "WSO7 460-610",    "WS 7", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(365d, 460d  ), "WSO8 365-460",    "WS 8", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(300d, 365d  ), "WSO9 300-365",    "WS 9", DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(265d, 315d  ), "WSO10 265-315",   "WS 10",DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(240d, 270d  ), "WSO11 240-270",   "WS 11",DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(210d, 245d  ), "WSO12 210-245",   "WS 12",DeviceType.Orpheus),
            new WSNamingEntry(new DoubleRange(190d, 210d  ), "WSO13 190-210",   "WS 13",DeviceType.Orpheus),
        };

        /// <summary>
        /// Rules are checked in order and the first match wins; returns null when no rule fits the
        /// motor and interaction.
        /// </summary>
        private static WSNamingEntry ReturnHardCodedTopasEntry(string motorName, string interaction)
        {
            // Joins the interaction's parts without the Non parts, e.g. into strings like "SH-SIG"
            // that the switches below match.
            var abbr = InteractionSH.JointInteractions(Mint.OpticalSystem.InteractionSH.SplitFullInteraction(interaction).Where(x => x != Mint.OpticalSystem.InteractionSH.Non));
            // Compares the raw interaction, not abbr, and runs before the SF/SH check, so a WHEEL2
            // motor with Sig gets Au2 rather than Ag.
            if (interaction == InteractionSH.Sig && motorName.Contains("WHEEL2"))
            {
                return Au2Mirror;
            }
            if (interaction == InteractionSH.Idl && motorName.Contains("WHEEL1"))
            {
                return Au1Mirror;
            }
            if (abbr == "SF-IDL" || abbr == "SF-SIG" || abbr == "SH-IDL")
            {
                if (motorName.Contains("WHEEL2"))
                {
                    return AgMirror;
                }
            }
            // Substring match, so any motor whose name contains SIGNALWS or NRVCOMPENSATOR is
            // covered; interactions not listed fall through to the later rules.
            if (motorName.Contains("SIGNALWS") || motorName.Contains("NRVCOMPENSATOR"))
            {
                switch (abbr)
                {
                    case "SH-SF-SIG":
                    case "SH-SF-IDL":
                    case "SH-SH-SIG":
                    case "SF-SIG":
                    case "SF-IDL":
                    case "SH-SIG":
                    case "SIG":
                        return Something_Out;

                    case "SH-SH-IDL":
                    case "SH-IDL":
                    case "IDL":
                        return Something_In;
                }
            }
            // Exact name match here, unlike the substring tests above.
            if (motorName == "BEREK")
            {
                switch (abbr)
                {
                    case "SH-SF-SIG":
                    case "SH-SH-SIG":
                    case "SF-SIG":
                    case "SH-SIG":
                        return Something_In;

                    case "SIG":
                        return Something_Out;
                }
            }
            if (motorName == "NRVMOTOR1")
            {
                if(abbr == "SH-SH-SIG"|| abbr == "SH-SIG")
                    return LambdaOneHalf;
            }
            // Every interaction that gets here gives an M12 motor an entry: the sum-frequency
            // interactions turn the fresh pump on, all others turn it off.
            if (motorName.Contains("M12"))
            {
                if (abbr == "SF-SIG" || abbr == "SF-IDL" || abbr == "SH-SF-SIG" || abbr == "SH-SF-IDL")
                {
                    return FreshPumpOn;
                }
                else
                {
                    return FreshPumpOff;
                }
            }

            return null;
        }
        /// <summary>
        /// Only LYRARP and LYRAWAVEPLATE motors get fixed positions on Orpheus; any other motor or
        /// interaction gives null.
        /// </summary>
        private static WSNamingEntry ReturnHardCodedOrpheusEntry(string motorName, string interaction)
        {
            var abbr = InteractionSH.JointInteractions(Mint.OpticalSystem.InteractionSH.SplitFullInteraction(interaction).Where(x => x != Mint.OpticalSystem.InteractionSH.Non));

            if (motorName.Contains("LYRARP") || motorName.Contains("LYRAWAVEPLATE"))
            {
                switch (abbr)
                {
                    
                    case "SH-SIG":
                    case "IDL":
                    case "DFP1-IDL":
                    case "DFP1-SIG":
                        return Something_Out;

                    case "SH-IDL":
                    case "SIG":
                        return Something_In;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for the excluded motors, for motors with no clear hard-coded name that are
        /// not wavelength separators or wheels, and when no WS entry scores at least 5.8.
        /// </summary>
        public static WSNamingEntry ResolveName(WSNamingDataInput input)
        {
            // Exact match, so names that merely contain CRYSTAL or DELAY are still resolved.
            if (new List<string>() { "CRYSTAL", "DELAY" }.Contains(input.MotorName))
            {
                return null;
            }

            List<WSNamingEntry> hardNames = null;
            // Each point contributes one interaction, and so one vote.
            var interactions = input.Points.Select(x => x.InteractionType).ToList();

            if (input.Device == DeviceType.Topas)
            {
                hardNames = interactions.Select(x => ReturnHardCodedTopasEntry(input.MotorName, x)).ToList();
            }

            if (input.Device == DeviceType.Orpheus)
            {
                hardNames = interactions.Select(x => ReturnHardCodedOrpheusEntry(input.MotorName, x)).ToList();
            }



            // Groups the per-point results by long name, with null as its own group; the largest
            // group wins, and on a tie a non-null group is put before the null group. Example: two
            // "In" and two null votes give ("In", 2).
            var max = hardNames.GroupBy(x => x?.LongName).OrderByDescending(x => x.Count()).ThenBy(x => x.Key == null).Select(x => Tuple.Create(x.First(), x.Count())).First();

            
            var resHard = max.Item1;
            // With the tie above, 2 of 4 gives 0.5, which passes the 0.49 test.
            double ratio = max.Item2 / (double)interactions.Count;

            if (resHard != null && ratio > 0.49) //half of interactions where motor is peak strong must be for hard name to be applied
            {
                return resHard;
            }

            // Only names containing WS or WHEEL go on to range matching.
            if (!input.MotorName.Contains("WS") && !input.MotorName.Contains("WHEEL"))
            {
                return null;
            }



            // Scores only entries of the input's device and takes the highest.
            var res = WS.Where(x => x.Device == input.Device).Select(x => Tuple.Create(x, MatchInteractionRange(input, x))).OrderByDescending(x => x.Item2).ToList().FirstOrDefault();
            if(res == null || res.Item2 < 5.8)
            {
                return null;
            }
            return res.Item1;
        }

        /// <summary>
        /// Fixed position entries use a placeholder 0–1 range and are marked Topas, including when
        /// returned for Orpheus motors; each access builds a new instance.
        /// </summary>
        private static WSNamingEntry AgMirror => new WSNamingEntry(new DoubleRange(0, 1), "Ag", "Ag", DeviceType.Topas);
        private static WSNamingEntry Au1Mirror => new WSNamingEntry(new DoubleRange(0, 1), "Au1", "Au1", DeviceType.Topas);
        private static WSNamingEntry Au2Mirror => new WSNamingEntry(new DoubleRange(0, 1), "Au2", "Au2", DeviceType.Topas);
        private static WSNamingEntry Something_In => new WSNamingEntry(new DoubleRange(0, 1), "In", "In", DeviceType.Topas);
        private static WSNamingEntry Something_Out => new WSNamingEntry(new DoubleRange(0, 1), "Out", "Out", DeviceType.Topas);
        private static WSNamingEntry FreshPumpOn => new WSNamingEntry(new DoubleRange(0, 1), "FP On", "FP On", DeviceType.Topas);
        private static WSNamingEntry FreshPumpOff => new WSNamingEntry(new DoubleRange(0, 1), "FP Off", "FP Off", DeviceType.Topas);
        private static WSNamingEntry LambdaOneHalf => new WSNamingEntry(new DoubleRange(0, 1), "λ/2", " λ/2", DeviceType.Topas);

    
    }
}
