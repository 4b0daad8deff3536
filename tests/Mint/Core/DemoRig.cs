using System;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Mint.Laser;

namespace Mint.Tests.Mint
{
    /// <summary>
    /// The shutter interlock of the demo device as MintServer wires it: demo shutter, dummy button
    /// and fake laser, with no motor homing.
    /// </summary>
    internal sealed class DemoRig : IShutterInterlockControllerInputs, IDisposable
    {
        public DemoRig()
        {
            ShutterInterlock = new ShutterInterlockController(this, new ShutterControlConfiguration());
            ShutterHardware.Connect();
        }

        public ShutterInterlockController ShutterInterlock { get; }

        public Action<ShutterControlConfiguration> SaveToDisk => c => { };
        public IShutterInterlockHardwareService ShutterHardware { get; } = new DemoShutterHardware();
        public ILaserOutputControl LaserControl { get; } = new CommonLaserControl(LaserControllerType.Fake);
        public IShutterControlButton ShutterButtonService { get; } = new DummyShutterControlButton();
        public bool AreAnyMotorsHoming() => false;

        public void Dispose()
        {
            ShutterInterlock.Dispose();
            ShutterHardware.Dispose();
        }
    }
}
