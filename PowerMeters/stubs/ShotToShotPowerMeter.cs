// Stand-in for the shot-to-shot power meter, a device: simulates one such meter
// on this machine (serial ShotToShotSim1) with the readings of FakePowerMeter, so Factory can find and connect it.
// It stays beside the part because it derives from PowerMeterBase, which
// the stubs project cannot reference.
using System.Collections.Generic;

namespace PowerMeters
{
    public class ShotToShotPowerMeter : FakePowerMeter
    {
        protected override List<string> GetSerialNumbers() => new List<string> { "ShotToShotSim1" };

        protected override string GetManufacturerName() => "ShotToShot";
    }
}
