// Stand-in for the FODE photodiode on a COM port, a device: simulates one such meter
// on this machine (serial FodeSim1) with the readings of FakePowerMeter, so Factory can find and connect it.
// It stays beside the part because it derives from PowerMeterBase, which
// the stubs project cannot reference.
using System.Collections.Generic;

namespace PowerMeters
{
    public class BraneZaComDiode : FakePowerMeter
    {
        protected override List<string> GetSerialNumbers() => new List<string> { "FodeSim1" };

        protected override string GetManufacturerName() => "FODE";
    }
}
