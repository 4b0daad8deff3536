using System.Collections.Generic;
using Mint.SmoothWavelengthMover;

namespace Mint.Services
{
    /// <summary>
    /// A planned smooth scan: the wavelength calculation of every scan point and, for each segment
    /// between two points, the speed profile of every motor that moves.
    /// </summary>
    public class SmoothWavelengthSetterCalculationResult
    {
        public SmoothWavelengthSetterCalculationResult()
        {
        }

        public SmoothWavelengthSetterCalculationResult(List<WavelengthCalculationResult> calculationResults, List<Dictionary<int, MotorOneStepData>> motorSpeeds)
        {
            CalculationResults = calculationResults;
            MotorSpeeds = motorSpeeds;
        }

        public bool IsSucces { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// True when a scan point's wavelength itself can't be set, as opposed to a speed limit.
        /// </summary>
        public bool CantSetWavelength { get; set; }

        /// <summary>
        /// The motor whose timing paces the segments.
        /// </summary>
        public int MasterMotorIndex { get; set; }

        public List<WavelengthCalculationResult> CalculationResults { get; set; } = new List<WavelengthCalculationResult>();

        public List<Dictionary<int, MotorOneStepData>> MotorSpeeds { get; set; } = new List<Dictionary<int, MotorOneStepData>>();
    }
}
