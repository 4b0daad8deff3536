// Stand-in for the Ophir USB power meter (Ophir driver), a device: simulates one such meter
// on this machine (serial OphirSim1) with the readings of FakePowerMeter, so Factory can find and connect it.
// It stays beside the part because it derives from PowerMeterBase, which
// the stubs project cannot reference.
using System.Collections.Generic;

namespace PowerMeters
{
    public class OphirUSBMeter : FakePowerMeter
    {
        public bool IsPyroElectric { get; set; }

        protected override List<string> GetSerialNumbers() => new List<string> { "OphirSim1" };

        protected override string GetManufacturerName() => "Ophir";
    }
}
