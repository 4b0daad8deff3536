/*
 * Converts a raw ADC reading into a measured value for an ambient sensor, choosing first on sensor
 * type and then on hardware type. For thermistor hardware, the reading is turned into a resistance
 * through a voltage divider with a 5 V supply. That resistance goes through the Beta form of the
 * Steinhart-Hart equation with a fixed parameter set. Digital and demo hardware return a random
 * temperature, humidity yields NaN, and any other type throws NotImplementedException.
 */
using System;

namespace Mint.Sensing
{
    static class ConversionHelper
    {
        public static double CalculateMeasuredValueFromADC(AmbientSensorConfiguration sensor, double v)
        {
            switch (sensor.Type)
            {
                case AmbientSensorType.Temperature:
                    return CalculateTemperatureFromADC(sensor, v);
                case AmbientSensorType.Humidity:
                    return double.NaN;
                default:
                    throw new NotImplementedException();
            }

        }

        private static double CalculateTemperatureFromADC(AmbientSensorConfiguration sensor, double raw)
        {
            switch(sensor.HardwareType)
            {
                case AbmientSensorHardwareType.EthMotorBoardDigital:
                case AbmientSensorHardwareType.Demo:
                    // Ignores the raw reading and returns a fresh value in [20, 22).
                    return (20 + new Random().NextDouble()*2);

                case AbmientSensorHardwareType.EthMotorBoardADCThermistor10k_V0:
                    return CalculateTemperature(raw, EthMotorBoardADCThermistor10k_V0_Params);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Calculate temperature with the Steinhart-Hart Equation (later simpified)
        /// https://www.ametherm.com/blog/measurement-and-control/how-to-read-a-thermistor
        /// </summary>
        /// <param name="voltage">current voltage measured in V</param>
        /// <param name="config">A reference to the thermistor's config paramaters</param>
        /// <returns></returns>
        private static double CalculateTemperature(double voltage, ThermistorConfig config)
        {
            //Assuming stable thermistor resistance is on the up side of the divider
            double r = config.StableR * (voltage / (5.0 - voltage));

            return _CalculatureTemperature(config.T0, config.B, config.R0, r);
        }

        private static double _CalculatureTemperature(double T0, double B, double R0, double r)
        {
            double kelvinConversionOffset = 273.15;
            // Rinf is the resistance the Beta model gives at infinite temperature, so B / ln(r /
            // Rinf) is the temperature in kelvin.
            double Rinf = R0 * Math.Exp(-B / (T0 + kelvinConversionOffset));
            // Example with the board parameters: 2.5 V gives r = 10000, so ln(r / Rinf) = 3380 /
            // 298.15 and the result is 25 °C.
            return (-kelvinConversionOffset) + (B / Math.Log(r / Rinf));
        }

        private static ThermistorConfig EthMotorBoardADCThermistor10k_V0_Params { get; set; }
                                                = new ThermistorConfig() { B = 3380, T0 = 25.0, StableR = 10000, R0 = 10000 };
    }
}
