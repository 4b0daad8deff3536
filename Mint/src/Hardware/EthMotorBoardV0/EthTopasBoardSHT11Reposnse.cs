using Newtonsoft.Json;

namespace Mint.Hardware.EthMotorBoardV0
{
    public partial class EthTopasBoardSHT11Reposnse
    {
        /// <summary>
        /// A sensor counts as connected when the board supplied both its temperature and its humidity.
        /// </summary>
        [JsonIgnore]
        public bool Sensors0Connected => !double.IsNaN(Temperature0) && !double.IsNaN(Humidity0);

        [JsonIgnore]
        public bool Sensors1Connected => !double.IsNaN(Temperature1) && !double.IsNaN(Humidity1);
    }
}
