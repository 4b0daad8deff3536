using Mint.Hardware.Topas3;
using Mint.Services;
using Xunit;

namespace Mint.Tests.Mint
{
    public class Topas3ModuleStateTests
    {
        /// <summary>
        /// A module's status word: bit 6 is the temperature warning, bits 9 to 11 the load.
        /// </summary>
        [Fact]
        public void TemperatureComesFromItsOwnBitsNotFromTheLoad()
        {
            Assert.Equal(Topas3MotorModuleStateTemperature.Warning, Topas3BoardModulesStateExtractor.GetModuleState(1, 0, 0, 0x140).Temperature);
            Assert.Equal(Topas3MotorModuleStateTemperature.OK, Topas3BoardModulesStateExtractor.GetModuleState(1, 0, 0, 0x500).Temperature);
        }
    }
}
