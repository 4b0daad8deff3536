using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.OpticalSystem;
using Newtonsoft.Json;

namespace Mint.Tests.Mint
{
    /// <summary>
    /// The test device: an OPA (stage 0: SIG and IDL, motors 0 and 1, pump 800 nm) and a second
    /// harmonic stage (stage 1: SH-SIG, motor 2).
    /// </summary>
    internal static class MintTestData
    {
        /// <summary>
        /// OpticalDevices.json as the program stores it. SH-SIG has background motor 2 with offset 3.
        /// </summary>
        public const string OpticalDevicesJson = @"{""Configurations"":[{""GUID"":""g1"",""Name"":""Default"",""OpticalDevices"":[{""Index"":0,""Title"":""OPA"",""Interactions"":[{""Type"":""SIG"",""InputPoints"":[{""Input"":800,""Output"":1150,""Function"":""Linear""},{""Input"":800,""Output"":1600,""Function"":""Linear""}],""MotorPositionCurves"":[{""MotorIndex"":0,""Offset"":0,""ConflictOption"":""Overwrite"",""Points"":[{""Input"":1150,""Output"":30,""Function"":""Linear""},{""Input"":1600,""Output"":25,""Function"":""Linear""}]},{""MotorIndex"":1,""Offset"":0,""ConflictOption"":""Overwrite"",""Points"":[{""Input"":1150,""Output"":2.0,""Function"":""Linear""},{""Input"":1600,""Output"":2.5,""Function"":""Linear""}]}]},{""Type"":""IDL"",""InputPoints"":[{""Input"":800,""Output"":1600,""Function"":""Linear""},{""Input"":800,""Output"":2628.5714,""Function"":""Linear""}],""MotorPositionCurves"":[{""MotorIndex"":0,""Offset"":0,""ConflictOption"":""Overwrite"",""Points"":[{""Input"":1600,""Output"":25,""Function"":""Linear""},{""Input"":2628.5714,""Output"":30,""Function"":""Linear""}]}]}]},{""Index"":1,""Title"":""Mixer"",""Interactions"":[{""Type"":""SH-SIG"",""BackgroundMotor"":2,""BackgroundOffset"":3,""InputPoints"":[{""Input"":1150,""Output"":575,""Function"":""Linear""},{""Input"":1600,""Output"":800,""Function"":""Linear""}],""MotorPositionCurves"":[{""MotorIndex"":2,""Offset"":0.5,""ConflictOption"":""Overwrite"",""Points"":[{""Input"":575,""Output"":40,""Function"":""Linear""},{""Input"":800,""Output"":50,""Function"":""Linear""}]}]}]}]}],""ActiveConfigurationGUID"":""g1""}";

        /// <summary>
        /// Motors.json of one demo board with one motor of 100 steps a unit.
        /// </summary>
        public const string OneDemoMotorJson = @"{""HardwareType"":""Demo"",""MotorBoards"":[{""Index"":0,""Address"":""demo""}],
                ""Motors"":[{""Index"":0,""Title"":""M0"",""HardwareType"":""Demo"",""MotorBoardIndex"":0,""Factor"":100,""MinimalVelocity"":10,""MaximalVelocity"":100,""Acceleration"":100,""MaximalPosition"":100000}]}";

        public static ConfigurationManager<OpticalDevicesConfiguration> LoadManager(List<string> saved = null)
        {
            var manager = JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(OpticalDevicesJson);
            manager.Setup(i => "Motor " + i, m => saved?.Add(JsonConvert.SerializeObject(m, Formatting.Indented)));
            return manager;
        }

        public static OpticalDevicesConfiguration Optical => LoadManager().ActiveConfiguration;

        public static Dictionary<int, List<NamedMotorPosition>> NoNames => new Dictionary<int, List<NamedMotorPosition>>();

        /// <summary>
        /// Polls the condition until it holds, for at most ms milliseconds; returns whether it holds.
        /// </summary>
        public static bool WaitUntil(Func<bool> done, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return done();
        }
    }
}
