/*
 * Computes the motor positions an optical device needs for one interaction at one wavelength,
 * using GrandTopasLogic.CalculateEverything. It prints them along with the pump, signal and idler
 * wavelengths. The configuration is the first one in a JSON file, or else the one-device OPA from
 * BuildOpa. Exit code is 0 on success and 2 when the result reports an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mint;
using Mint.Abstractions;
using Mint.OpticalSystem;
using Newtonsoft.Json;

namespace Examples
{
    /// <summary>
    /// Wavelength to motor positions: arguments [interaction] [wavelength nm] [OpticalDevices.json];
    /// without a file, an OPA (SIG from an 800 nm pump, motors 0 and 1) built here is used.
    /// </summary>
    internal static class MintExample
    {
        public static int Run(string[] args)
        {
            var interaction = args.Length > 0 ? args[0] : "SIG";
            // InvariantCulture makes "1400.5" parse the same under any system locale.
            var wavelength = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1400;
            var conf = args.Length > 2
                ? JsonConvert.DeserializeObject<Mint.Configuration.ConfigurationManager<OpticalDevicesConfiguration>>(File.ReadAllText(args[2])).GetConfigurations()[0]
                : BuildOpa();

            // An empty separation configuration and an empty named-position map are passed, so
            // only the optical device's curves take part.
            var result = GrandTopasLogic.CalculateEverything(conf, new SeparationDevicesConfiguration(), new Dictionary<int, List<NamedMotorPosition>>(), interaction, wavelength);
            Console.WriteLine($"{interaction} {wavelength} nm: {(result.IsSuccess ? "ok" : result.ErrorMessage)}");
            foreach (var motor in result.MotorPositions)
            {
                Console.WriteLine($"motor {motor.Key}: {motor.Value.Position:0.####}");
            }
            Console.WriteLine($"pump {result.PumpWavelength:0.##} nm, signal {result.SignalWavelength:0.##} nm, idler {result.IdlerWavelength:0.##} nm");
            return result.IsSuccess ? 0 : 2;
        }

        private static OpticalDevicesConfiguration BuildOpa()
        {
            var signal = new Interaction { Type = "SIG" };
            signal.InputPoints.Add(new CurvePoint(1150, 800, CurveFunction.Linear));
            signal.InputPoints.Add(new CurvePoint(1600, 800, CurveFunction.Linear));
            for (var motor = 0; motor < 2; motor++)
            {
                var curve = new MotorPositionCurve { MotorIndex = motor };
                // Motor 0 goes from 30 at 1150 to 25 at 1600, and motor 1 from 2 to 2.5. With
                // linear interpolation, the default 1400 would put motor 0 at 30 - 5 * 250 / 450 ≈
                // 27.22 and motor 1 at ≈ 2.28.
                curve.Points.Add(new CurvePoint(30 - motor * 28, 1150, CurveFunction.Linear));
                curve.Points.Add(new CurvePoint(25 - motor * 22.5, 1600, CurveFunction.Linear));
                signal.MotorPositionCurves.Add(curve);
            }
            var opa = new OpticalDevice { Index = 0, Title = "OPA" };
            opa.Interactions.Add(signal);
            var conf = new OpticalDevicesConfiguration();
            conf.OpticalDevices.Add(opa);
            return conf;
        }
    }
}
