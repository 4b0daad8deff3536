/*
 * Converts between motor-board INI text and in-memory board and motor configurations, in both
 * directions. Reading splits the text into lines and finds each value by scanning every line for a
 * matching key, either plain "name=value" or indexed "name N=value". The motor count sets how many
 * times the loop runs, and each pass builds one motor configuration and one actual position.
 * Writing keeps only the motors of one board, orders them by section and socket, and emits logical
 * and physical parameter sections keyed by SectionIndex*3+Socket. Three fixed template sections
 * follow. The class keeps no state between calls, and the key-name constants are shared by the
 * reading and writing methods.
 */
using Mint.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mint.Hardware.Topas3
{
    class Topas3BoardIniFileGenerator
    {
        /// <summary>
        /// A missing required key throws KeyNotFoundException, and a non-numeric value under a
        /// numeric key throws FormatException from double.Parse; only the per-motor decrease-power
        /// key is optional. Motors are looked up with indices 0 to count-1, while the returned
        /// position dictionary and each config's Index use 1-based numbers.
        /// </summary>
        public GenerateFromINIFileResult GenerateConfigInfoFromIniFile(string IniFileContents)
        {
            // With several separators, Split tries them in array order at each position, so "\r\n"
            // is taken whole before a lone "\n" platform newline. Otherwise a '\r' could be left
            // at line ends on systems whose newline is "\n".
            var lines = IniFileContents.Split(new string[] { "\r\n", Environment.NewLine }, StringSplitOptions.None).ToList();
            // Motor count is parsed as a double and used as the loop bound, so a value of "3"
            // leads to lookups for indices 0, 1 and 2.
            var count = ParseSingleParam(lines, MotorCount);
            var motorConfigs = new List<Topas3MotorConfiguration>();
            var actualPositions = new Dictionary<int, int>();
            for (int i = 0; i < count; i++)
            {
                motorConfigs.Add(GenerateSingleMotorConfig(lines, i));
                // Keyed by the 1-based motor number, the same value given as Index to the
                // configuration built on the line above.
                actualPositions[i + 1] = GetActualPosition(lines, i);
            }

            var boardConfig = new MotorBoardConfiguration() 
            { 
                OverrideMotorsStepDivision = false,
                Address = ParseSingleParamAsString(lines, SerialNumber)
            };

            // Each of the four curve keys is read without an index and must be present, or the
            // call throws.
            return
                new GenerateFromINIFileResult(boardConfig, motorConfigs, actualPositions)
                {
                    CurvesFromOpa = { 
                        ParseSingleParamAsString(lines, OpticalDeviceSection_Curve1), 
                        ParseSingleParamAsString(lines, OpticalDeviceSection_Curve2), 
                        ParseSingleParamAsString(lines, OpticalDeviceSection_Curve3),
                        ParseSingleParamAsString(lines, OpticalDeviceSection_Curve4)}
                };
        }
        /// <summary>
        /// Reads the indexed x_actual value as a double and truncates it to int.
        /// </summary>
        int GetActualPosition(List<string> lines, int motorIndex)
        {
            return (int)ParseSingleParam(lines, MotorsPhysicalSection_XActual, motorIndex);
        }
        /// <summary>
        /// Builds one motor from the keys suffixed with motorIndex. Division values are powers of
        /// two in the text and exponents in the configuration: pulse_div 8 gives PulseDivision
        /// log2(8) = 3, and the writer turns 3 back into 8 with Math.Pow.
        /// </summary>
        Topas3MotorConfiguration GenerateSingleMotorConfig(List<string> lines, int motorIndex)
        {
            // Stays 0 when the key is absent, because the KeyNotFoundException from the lookup is
            // caught and ignored; a malformed number still throws FormatException.
            int decreaseFactor = 0;
            try
            {
                decreaseFactor = (int)ParseSingleParam(lines, MotorsPhysicalSection_DecreasePowerOnStill, motorIndex);
            }
            catch (KeyNotFoundException) { }

            // The "no" value is cast straight to the socket enum, the same integer the writer
            // emits from (int)Socket.
            var socket = (MotorBoardSocket)(int)ParseSingleParam(lines, MotorsPhysicalSection_No, motorIndex);
            // A flag is true only when its stored number equals exactly 1, matching the writer's
            // 1/0 output. The int casts truncate toward zero, so a stored 2.9 becomes 2.
            return
                new Topas3MotorConfiguration()
                {
                    Index = motorIndex + 1,
                    SectionIndex = (int)ParseSingleParam(lines, MotorsPhysicalSection_Section, motorIndex),
                    Socket = socket,
                    MinimalVelocity = (int)ParseSingleParam(lines, MotorsPhysicalSection_VMin, motorIndex),
                    MaximalVelocity = (int)ParseSingleParam(lines, MotorsPhysicalSection_VMax, motorIndex),
                    Acceleration = (int)ParseSingleParam(lines, MotorsPhysicalSection_AMax, motorIndex),
                    PulseDivision = (int)Math.Log(ParseSingleParam(lines, MotorsPhysicalSection_PulseDiv, motorIndex), 2),
                    RampDivision = (int)Math.Log(ParseSingleParam(lines, MotorsPhysicalSection_RampDiv, motorIndex), 2),
                    StepDivision = (int)ParseSingleParam(lines, MotorsPhysicalSection_Usrs, motorIndex),
                    Current = (int)ParseSingleParam(lines, MotorsPhysicalSection_Current, motorIndex),
                    ReverseDirection = (int)ParseSingleParam(lines, MotorsPhysicalSection_ReverseDirection, motorIndex) == 1,

                    Title = ParseSingleParamAsString(lines, MotorsLogicalSection_MotorName, motorIndex),
                    UnitName = ParseSingleParamAsString(lines, MotorsLogicalSection_UnitName, motorIndex),
                    Factor = ParseSingleParam(lines, MotorsLogicalSection_Factor, motorIndex),
                    Affix = ParseSingleParam(lines, MotorsLogicalSection_Affix, motorIndex),
                    MaximalPosition = (int)ParseSingleParam(lines, MotorsLogicalSection_MaxPosition, motorIndex),
                    ZeroOffset = (int)ParseSingleParam(lines, MotorsLogicalSection_ZeroOffset, motorIndex),
                    NeutralPosition = (int)ParseSingleParam(lines, MotorsLogicalSection_NeutralPosition, motorIndex),
                    UseNeutralPosition = (int)ParseSingleParam(lines, MotorsLogicalSection_UseNeutralPosition, motorIndex) == 1,

                    CurrentDecreaseFactor = decreaseFactor,

                    HardwareType = MotorsHardwareType.Topas3_V0
                };
        }
        /// <summary>
        /// Output order is the logical section, the physical section, then the optical-device,
        /// current-state and WinTOPAS templates. The two generated sections already end with a
        /// newline, so AppendLine leaves a blank line after each of them.
        /// </summary>
        public string GenerateINIFileContents(MotorBoardConfiguration boardConfiguration, IEnumerable<Topas3MotorConfiguration> motorsConfigurations)
        {
            var ret = new StringBuilder();
            ret.AppendLine(GenerateMotorsLogicalParameters(boardConfiguration, motorsConfigurations));
            ret.AppendLine(GenerateMotorsPhysicalParameters(boardConfiguration, motorsConfigurations));
            ret.AppendLine(Section_OpticalDeviceTemplate);
            ret.AppendLine(Section_CurrentStateTemplate);
            ret.AppendLine(Section_WintTOPASTemplate);
            return ret.ToString();
        }
        string GenerateSingleMotorLogicalParameters(Topas3MotorConfiguration config)
        {
            // The key index comes from the motor's section and socket, not from its place in the
            // list: SectionIndex 1 with socket value 2 gives 1*3+2 = 5, so its lines read "Motor
            // name 5=...". The physical writer uses the same formula, so a motor has the same
            // index in both sections.
            var index = config.SectionIndex * 3 + (int)config.Socket;
            var builder = new StringBuilder();
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_MotorName, index, config.Title));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_UnitName, index, config.UnitName));
            // Scroll steps, Min position, Neutral position and Use neutral position are written as
            // fixed values (2, 0, 0 and 0) rather than from the configuration. Reading such a file
            // back therefore gives NeutralPosition 0 and UseNeutralPosition false.
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_ScrollSteps, index, 2));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_Factor, index, config.Factor));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_Affix, index, config.Affix));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_MaxPosition, index, config.MaximalPosition));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_MinPosition, index, 0));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_ZeroOffset, index, config.ZeroOffset));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_NeutralPosition, index, 0));
            builder.AppendLine(GenerateSingleLine(MotorsLogicalSection_UseNeutralPosition, index, false));
               

            return builder.ToString();
        }
        string GenerateSingleMotorPhysicalParameters(Topas3MotorConfiguration config)
        {
            var index = config.SectionIndex * 3 + (int)config.Socket;
            var builder = new StringBuilder();

            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_Section, index, config.SectionIndex));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_No, index, (int)config.Socket));
            // x_actual is written as 0, so a file produced here reads back with each motor's
            // actual position at 0.
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_XActual, index, 0));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_VMin, index, config.MinimalVelocity));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_VMax, index, config.MaximalVelocity));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_AMax, index, config.Acceleration));
            // Exponents are expanded to powers of two here, so a PulseDivision of 3 is written as
            // 8.
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_PulseDiv, index, (int)Math.Pow(2, config.PulseDivision)));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_RampDiv, index, (int)Math.Pow(2, config.RampDivision)));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_Usrs, index, config.StepDivision));
            // Current goes through the double overload, so 1200 is written as "1200.000000". The
            // reader parses it as a double and truncates it back to int.
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_Current, index, (double)config.Current));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_ReverseDirection, index, config.ReverseDirection));
            // Both switch-ignore flags are written as 0 whatever the configuration holds.
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_IgnoreLeftSwitch, index, false));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_IgnoreRightSwitch, index, false));
            builder.AppendLine(GenerateSingleLine(MotorsPhysicalSection_DecreasePowerOnStill, index, config.CurrentDecreaseFactor));

            return builder.ToString();
        }
        /// <summary>
        /// Section headers and the card-type line are written as they stand. The other constants
        /// are key names, compared after trimming, and for indexed keys after runs of spaces are
        /// collapsed, so they must contain only single spaces to ever match.
        /// </summary>
        const string MotorsLogicalSectionTitle = "[Motors logical parameters]";
        const string CardType = "Card type=2";
        const string SerialNumber = "Serial number";
        const string MotorsLogicalSection_MotorName = "Motor name";
        const string MotorsLogicalSection_UnitName = "Unit name";
        const string MotorsLogicalSection_ScrollSteps = "Scroll steps";
        const string MotorsLogicalSection_Factor = "Factor";
        const string MotorsLogicalSection_Affix = "Affix";
        const string MotorsLogicalSection_MaxPosition = "Max position";
        const string MotorsLogicalSection_MinPosition = "Min position";
        const string MotorsLogicalSection_ZeroOffset = "Zero offset";
        const string MotorsLogicalSection_NeutralPosition = "Neutral position";
        const string MotorsLogicalSection_UseNeutralPosition = "Use neutral position";

        const string MotorsPhysicalSectionTitle = "[USB Motors physical parameters]";
        /// <summary>
        /// Written and read without an index, unlike the per-motor physical keys below it.
        /// </summary>
        const string MotorCount = "Motor count";
        const string MotorsPhysicalSection_Section = "section";
        const string MotorsPhysicalSection_No = "no";
        const string MotorsPhysicalSection_XActual = "x_actual";
        const string MotorsPhysicalSection_VMin = "v_min";
        const string MotorsPhysicalSection_VMax = "v_max";
        const string MotorsPhysicalSection_AMax = "a_max";
        const string MotorsPhysicalSection_PulseDiv = "pulse_div";
        const string MotorsPhysicalSection_RampDiv = "ramp_div";
        const string MotorsPhysicalSection_Usrs = "usrs";
        const string MotorsPhysicalSection_Current = "current";
        const string MotorsPhysicalSection_ReverseDirection = "reverse direction";
        const string MotorsPhysicalSection_IgnoreLeftSwitch = "ignore left switch";
        const string MotorsPhysicalSection_IgnoreRightSwitch = "ignore right switch";
        const string MotorsPhysicalSection_DecreasePowerOnStill = "decrease power on still";

        const string OpticalDeviceSection_Curve1 = "Curve 1";
        const string OpticalDeviceSection_Curve2 = "Curve 2";
        const string OpticalDeviceSection_Curve3 = "Curve 3";
        const string OpticalDeviceSection_Curve4 = "Curve 4";
        
        /// <summary>
        /// Written unchanged; these curve keys are the ones the reader later returns as
        /// CurvesFromOpa.
        /// </summary>
        const string Section_OpticalDeviceTemplate = 
@"[Optical Device]
Curve 1=
Curve 2=
Curve 3=
Curve 4=
Count of installed licenses=0
Priority mode=1
Priorities list length=0";

        /// <summary>
        /// Written unchanged, with no values taken from the board or motor configurations.
        /// </summary>
        const string Section_CurrentStateTemplate = 
@"[Current state]
Wavelength=0.000000
Count of converters=4
Count of interactions types=1
Interaction type 0 converter 0=0
Interaction type 0 converter 1=0
Interaction type 0 converter 2=0
Interaction type 0 converter 3=0
Pump 0=0.000000
Converter 0 points count=1
Converter 0 point 0 Wl in=0.000000
Converter 0 point 0 Wl out=0.000000
Converter 0 point 0 mot count=0
Converter 0 polarization count=1
Converter 0 polarization 0=0
Pump 1=0.000000
Converter 1 points count=1
Converter 1 point 0 Wl in=0.000000
Converter 1 point 0 Wl out=0.000000
Converter 1 point 0 mot count=0
Converter 1 polarization count=1
Converter 1 polarization 0=0
Pump 2=0.000000
Converter 2 points count=1
Converter 2 point 0 Wl in=0.000000
Converter 2 point 0 Wl out=0.000000
Converter 2 point 0 mot count=0
Converter 2 polarization count=1
Converter 2 polarization 0=0
Pump 3=0.000000
Converter 3 points count=1
Converter 3 point 0 Wl in=0.000000
Converter 3 point 0 Wl out=0.000000
Converter 3 point 0 mot count=0
Converter 3 polarization count=1
Converter 3 polarization 0=0";

        /// <summary>
        /// Also written unchanged, after the current-state template.
        /// </summary>
        const string Section_WintTOPASTemplate =
@"[WinTOPAS]
Display wavenumber=0
Digits to display=2
Wavelength step=10.000000
Last wavelength set on system=0.000000
Use backlash compensation=0
Backlash compensation from start=1
Backlash steps=10
Use shutter=1
Background 1 red=0
Background 1 green=0
Background 1 blue=0
Background 2 red=78
Background 2 green=115
Background 2 blue=160
Signal red=255
Signal green=255
Signal blue=0
Mixer 1 red=255
Mixer 1 green=72
Mixer 1 blue=0
Mixer 2 red=0
Mixer 2 green=255
Mixer 2 blue=0
Mixer 3 red=0
Mixer 3 green=255
Mixer 3 blue=255
Display font=Arial
Description=No description
Enable serial server=0
COM port=1
COM port speed=9600
Enable network server=1
TCP/IP port=23
Graph 0 data reduction mode=0
Graph 0 source=0
Graph 0 units mode=0
Graph 0 average number=100
Graph 0 add every n-th=100
Graph 1 data reduction mode=0
Graph 1 source=1
Graph 1 units mode=0
Graph 1 average number=100
Graph 1 add every n-th=100
Detector 0 statistics count=1000
Detector 1 statistics count=1000
Detector 2 statistics count=1000
Detector 3 statistics count=1000
Ignore shutter on small changes=1
Use shutter preposition=0
Shutter preposition motor=5
Shutter preposition offset=0.000000";

        /// <summary>
        /// Writes the header, the card type and the serial number from the board's Address, then
        /// each of this board's motors in section-then-socket order. Motors whose MotorBoardIndex
        /// differs from the board's Index are left out.
        /// </summary>
        string GenerateMotorsLogicalParameters(MotorBoardConfiguration boardConfiguration, IEnumerable<Topas3MotorConfiguration> motorsConfigurations)
        {
            var ret = new StringBuilder();
            ret.AppendLine(MotorsLogicalSectionTitle);
            ret.AppendLine(CardType);
            ret.AppendLine(GenerateSingleLine(SerialNumber, boardConfiguration.Address));

            foreach (var motorsConfiguration in motorsConfigurations.Where(x => x.MotorBoardIndex == boardConfiguration.Index).OrderBy(x => x.SectionIndex).ThenBy(x => x.Socket).ToList())
            {
                ret.Append(GenerateSingleMotorLogicalParameters(motorsConfiguration));
            }

            return ret.ToString();
        }

        /// <summary>
        /// Uses the same filter and order as the logical section and writes the filtered count as
        /// Motor count before the motors. ToList runs the query once, so the count and the loop see
        /// the same motors.
        /// </summary>
        string GenerateMotorsPhysicalParameters(MotorBoardConfiguration boardConfiguration, IEnumerable<Topas3MotorConfiguration> motorsConfigurations)
        {
            var ret = new StringBuilder();
            ret.AppendLine(MotorsPhysicalSectionTitle);

            var config = motorsConfigurations.Where(x => x.MotorBoardIndex == boardConfiguration.Index).OrderBy(x => x.SectionIndex).ThenBy(x => x.Socket).ToList();
            ret.AppendLine(GenerateSingleLine(MotorCount, config.Count));

            foreach (var motorsConfiguration in config)
            {
                ret.Append(GenerateSingleMotorPhysicalParameters(motorsConfiguration));
            }            

            return ret.ToString();
        }
        /// <summary>
        /// Builds an indexed line, so ("v_max", 5, "2000") gives "v_max 5=2000". Invariant culture
        /// keeps the digits independent of the machine's locale.
        /// </summary>
        string GenerateSingleLine(string paramName, int index, string rightSide)
        {
            return paramName + " " + index.ToString(CultureInfo.InvariantCulture) + "=" + rightSide;
        }
        string GenerateSingleLine(string paramName, int index, int rightSide)
        {
            return GenerateSingleLine(paramName, index, rightSide.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Booleans are stored as 1 or 0, which the reader turns back into true only for 1.
        /// </summary>
        string GenerateSingleLine(string paramName, int index, bool rightSide)
        {
            return GenerateSingleLine(paramName, index, rightSide ? "1" : "0");
        }
        /// <summary>
        /// Always six decimals with a '.' separator, so 2.5 becomes "2.500000" under any current
        /// culture.
        /// </summary>
        string GenerateSingleLine(string paramName, int index, double rightSide)
        {
            return GenerateSingleLine(paramName, index, rightSide.ToString("0.000000", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Builds a non-indexed line such as "Serial number=&lt;value&gt;".
        /// </summary>
        string GenerateSingleLine(string paramName, string rightSide)
        {
            return paramName + "=" + rightSide;
        }
        string GenerateSingleLine(string paramName, int rightSide)
        {
            return GenerateSingleLine(paramName, rightSide.ToString(CultureInfo.InvariantCulture));
        }
        double ParseSingleParam(List<string> lines, string paramName)
        {
            return double.Parse(ParseSingleParamAsString(lines, paramName), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the trimmed text after the first '=' on the first line whose trimmed key equals
        /// paramName. A value that holds another '=' is cut there, since only split[1] is used.
        /// Lines without '=', such as section headers, are skipped, and section boundaries play no
        /// part, so the first match in text order wins.
        /// </summary>
        string ParseSingleParamAsString(List<string> lines, string paramName)
        {
            foreach (var line in lines)
            {
                var split = line.Split('=');
                if (split.Length < 2)
                    continue;

                var left = split[0];
                var right = split[1];

                if (left.Trim() == paramName)
                {
                    return right.Trim();
                }
            }

            // GenerateSingleMotorConfig relies on this exception type to treat one key as
            // optional.
            throw new KeyNotFoundException("parameter name: " + paramName);
        }
        double ParseSingleParam(List<string> lines, string paramName, int index)
        {
            return double.Parse(ParseSingleParamAsString(lines, paramName, index), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Matches lines such as "reverse direction 2=1". The key splits into ["reverse",
        /// "direction", "2"], so the name is "reverse direction" and the index is 2, and "1" is
        /// returned. The first matching line in the whole text wins.
        /// </summary>
        string ParseSingleParamAsString(List<string> lines, string paramName, int index)
        {
            foreach (var line in lines)
            {
                var split = line.Split('=');
                if (split.Length < 2)
                    continue;

                var left = split[0];
                var right = split[1];

                // RemoveEmptyEntries drops repeated spaces and any space before '=', so "v_max  5
                // =" still yields the tokens "v_max" and "5".
                var leftSplit = left.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (leftSplit.Length < 2)
                    continue;

                // The last token must parse as an int equal to index. A key of one token, or one
                // whose last token is not a number, is never an indexed match.
                if (string.Join(" ", leftSplit.Take(leftSplit.Length - 1).ToArray()).Trim() == paramName
                    && int.TryParse(leftSplit.Last().Trim(), out var actualIndex) == true
                    && actualIndex == index)
                {
                    return right.Trim();
                }
            }

            // Callers other than the decrease-power lookup let this propagate, which stops the
            // whole read.
            throw new KeyNotFoundException("parameter name: " + paramName + " index: " + index);
        }
    }
}
