/*
 * Parses the board's text replies into numbers, enum values and JSON-deserialized status objects.
 * It also converts speeds and accelerations to and from the board's fixed-point units through
 * StepConverters. Numbers are parsed with the invariant culture, and parse failures reach the
 * caller as exceptions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mint.Hardware.EthMotorBoardV0
{
    static class ValueConverters
    {
        #region ConvertToResponse
        public static string ToString(string arg) => arg; //just so it can still enter the generic ToResponse method:


        public static double ToDouble(string arg)
        {
            return double.Parse(arg, CultureInfo.InvariantCulture);
        }

        public static int ToInt(string arg)
        {
            return int.Parse(arg, CultureInfo.InvariantCulture);
        }

        public static uint ToUint(string arg)
        {
            // Parsed as an int and then reinterpreted, so "-1" gives 4294967295, while text above
            // int.MaxValue throws OverflowException.
            return (uint)int.Parse(arg, CultureInfo.InvariantCulture);
        }

        public static StaticIPConfiguration ToStaticIPConfiguration(string arg)
        {
            return JsonConvert.DeserializeObject<StaticIPConfiguration>(arg);

        }

        public static double ToSpeedDouble(string arg)
        {
            // Speeds use format 28; for example, "67108" gives about 999.99 steps/s.
            return StepConverters.StepsPerTickToStepsPerSecond((uint)ToInt(arg), 28);
        }


        public static uint FromSpeedDouble(double stepsPerSecond)
        {
            return StepConverters.StepsPerSecondToStepsPerTick(stepsPerSecond, 28);
        }

        public static uint FromAccelerationDouble(double stepsPerSecondSquared)
        {
            // Accelerations use format 40: 1000 steps/s² becomes 1000 × 6.25e-14 × 2^40 ≈ 68.7,
            // truncated to 68.
            return StepConverters.StepsPerSecondSquaredToStepsPerTickSquared(stepsPerSecondSquared, 40);
        }

        public static double ToAccelerationDouble(string arg)
        {
            return StepConverters.StepsPerTickSquaredToStepsPerSecondSquared((uint)ToInt(arg), 40);
        }

        public static double ToMaximumSpeedDouble(string arg)
        {
            return StepConverters.StepsPerTickToStepsPerSecond((uint)ToInt(arg), 18);
        }

        public static double ToMinimumSpeedDouble(string arg)
        {
            return StepConverters.StepsPerTickToStepsPerSecond((uint)ToInt(arg), 24);
        }

        public static double ToFullStepSpeedDouble(string arg)
        {
            // Half a unit is added before converting with format 18, so "10" gives 10.5 / (2.5e-7
            // × 262144) ≈ 160.2 steps/s.
            return StepConverters.StepsPerTickToStepsPerSecond(ToInt(arg) + 0.5, 18);
        }

        /// <summary>
        /// Given a stepmode in FormatExp3 returns a single number
        /// </summary>
        public static int ToStepMode(string arg)
        {
            // Only the low three bits count, used as a power of two: "3" gives 8, and "13" (13 & 7
            // = 5) gives 32.
            return 1 << (ToInt(arg) & 0x7);
        }

        public static Tuple<int, int> ToElectricalPosition(string arg)
        {
            uint pos = (uint)ToInt(arg);
            // Bits from 7 upward form the first value and the low 7 bits the second, so 300 gives
            // (2, 44).
            return new Tuple<int, int>((int)(pos >> 7), (int)pos & 0x7F);
        }

        public static EthTopasBoardLimitSwitchStatus ToLimitSwitchStatus(string arg)
        {            
            return JsonConvert.DeserializeObject<EthTopasBoardLimitSwitchStatus>(arg);
        }

        public static List<int> ParseIntsFromStupidJson(string json)
        {
            // Takes the text after the first colon of each comma-separated piece and trims spaces
            // and a closing brace. For example, {"a": 1, "b": 2} gives [1, 2]. This expects a flat
            // object whose values are all integers.
            var ret = json.Split(',').Select(d=> int.Parse(d.Split(':')[1].Trim().Trim('}'), CultureInfo.InvariantCulture)).ToList();

            if(ret.Count == 0)
            {
                throw new ArgumentException("Unexpected value: " + json);
            }

            return ret;
        }
        public static EthTopasBoardShuttersStatus ToShuttersStatus(string arg)
        {
            return JsonConvert.DeserializeObject<EthTopasBoardShuttersStatus>(arg);
        }

        public static EthTopasBoardSHT11Reposnse ToTemperatureAndHumidity(string arg)
        {
            // The exact reply ERR 17, ignoring surrounding whitespace, yields a
            // default-constructed response instead of being parsed as JSON.
            if(arg.Trim() == "ERR " + 17u.ToString())
            {
                return new EthTopasBoardSHT11Reposnse();
            }
            return JsonConvert.DeserializeObject<EthTopasBoardSHT11Reposnse>(arg);
        }

        public static EthTopasBoardOptocouplersStatus ToOptocouplersStatus(string arg)
        {
            return JsonConvert.DeserializeObject<EthTopasBoardOptocouplersStatus>(arg);
        }

        public static EthTopasBoardAdcResponse ToAdcResponse(string arg)
        {
            return JsonConvert.DeserializeObject<EthTopasBoardAdcResponse>(arg);
        }

        public static EthTopasBoardInterlockStatus ToInterlockStatus(string arg)
        {
            // 0 means Closed; any other integer means Opened.
            return ToInt(arg) == 0 ? EthTopasBoardInterlockStatus.Closed : EthTopasBoardInterlockStatus.Opened;
        }
        #endregion
    }

}
