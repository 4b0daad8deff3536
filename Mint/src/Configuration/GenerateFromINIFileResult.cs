using Mint.Hardware.Topas3;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Collections.Generic;
using System.Linq;


namespace Mint.Configuration
{
    /// <summary>
    /// Result of extracting configifu and motor parameters from INI file.
    /// </summary>
    public class GenerateFromINIFileResult
    {
        /// <summary>
        /// Private setters allow Json.NET to fill these values on deserialization.
        /// </summary>
        public MotorBoardConfiguration BoardConfiguration { get; private set; }

        public List<Topas3MotorConfiguration> MotorConfigurations { get; private set; }

        /// <summary>
        /// All curve strings that were in an OPA file.
        /// </summary>
        public List<string> CurvesFromOpa { get; private set; } = new List<string>();

        /// <summary>
        /// Null when calculated before changes recent the opa reader change.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, int> ActualPositions { get; } = new Dictionary<int, int>();

        public GenerateFromINIFileResult(MotorBoardConfiguration boardConfiguration, List<Topas3MotorConfiguration> motorConfigurations, Dictionary<int, int> actualPositions)
        {
            BoardConfiguration = boardConfiguration;
            MotorConfigurations = motorConfigurations;
            // Stores the passed dictionary itself, so null overrides the empty default.
            ActualPositions = actualPositions;
        }

        /// <summary>
        /// Empty constructor for serialization
        /// </summary>
        public GenerateFromINIFileResult()
        {
        }


    }
}
