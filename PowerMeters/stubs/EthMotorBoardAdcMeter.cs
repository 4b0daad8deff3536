// Stand-in for the power meter read from the ADCs of an Ethernet motor board, a device: simulates one such meter
// on this machine (serial EthAdcSim1) with the readings of FakePowerMeter, so Factory can find and connect it.
// It stays beside the part because it derives from PowerMeterBase, which
// the stubs project cannot reference.
using System.Collections.Generic;

namespace PowerMeters
{
    public class EthMotorBoardAdcMeter : FakePowerMeter
    {
        public string SingleTopasDeviceSNToUse { get; set; } = "";

        protected override List<string> GetSerialNumbers() => new List<string> { "EthAdcSim1" };

        protected override string GetManufacturerName() => "EthMotorBoardAdc";
    }
}
