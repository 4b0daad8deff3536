using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;

namespace Mint.Tests.Mint
{
    /// <summary>
    /// The demo device as MintServer wires it: Demo motor board (motors 0-2, 100 steps per unit),
    /// demo shutter, dummy button, fake laser, the shutter interlock controller over them and
    /// wavelength control with the test optical configuration.
    /// </summary>
    internal sealed class DemoRig : IShutterInterlockControllerInputs, IWavelengthControlInputs, IDisposable
    {
        private const string Motor = @"{{""Index"":{0},""Title"":""M{0}"",""UnitName"":""deg"",""HardwareType"":""Demo"",""MotorBoardIndex"":0,""Socket"":""M1"",""Factor"":100,""MinimalVelocity"":10,""MaximalVelocity"":1000,""Acceleration"":100,""MaximalPosition"":100000}}";

        public DemoRig()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(@"{""Version"":""1.147.0.0"",""HardwareType"":""Demo"",""MotorBoards"":[{""Index"":0,""Address"":""demo""}],""Motors"":["
                + string.Join(",", Enumerable.Range(0, 3).Select(i => string.Format(Motor, i))) + "]}");
            MotorService = new DemoMotorBoardService(conf, new Dictionary<int, int>());
            foreach (var m in conf.Motors)
                Motors[m.Index] = new MotorController(m.Index, MotorService, conf.GetMotorConfiguration);
            MotorService.Connect();
            ShutterInterlock = new ShutterInterlockController(this, new ShutterControlConfiguration());
            ShutterHardware.Connect();
        }

        public DemoMotorBoardService MotorService { get; }
        public ShutterInterlockController ShutterInterlock { get; }
        public Dictionary<int, MotorController> Motors { get; } = new Dictionary<int, MotorController>();

        public Action<ShutterControlConfiguration> SaveToDisk => c => { };
        public IShutterInterlockHardwareService ShutterHardware { get; } = new DemoShutterHardware();
        public ILaserOutputControl LaserControl { get; } = new CommonLaserControl(LaserControllerType.Fake);
        public IShutterControlButton ShutterButtonService { get; } = new DummyShutterControlButton();
        public bool AreAnyMotorsHoming() => Motors.Values.Any(m => m.IsHoming);

        Action<OutputData> IWavelengthControlInputs.SaveToDisk => o => { };
        ShutterInterlockController IWavelengthControlInputs.ShutterControl => ShutterInterlock;
        public OpticalDevicesConfiguration OpticalDevicesConf { get; } = MintTestData.Optical;
        public SeparationDevicesConfiguration SeparationDevicesConf { get; } = new SeparationDevicesConfiguration();
        public SensingConfiguration SensingConf { get; } = new SensingConfiguration();

        public void Dispose()
        {
            ShutterInterlock.Dispose();
            ShutterHardware.Dispose();
            MotorService.Dispose();
        }
    }
}
