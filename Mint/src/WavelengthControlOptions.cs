/*
 * Carries settings for a wavelength control request, either left at defaults or copied from three
 * WavelengthData flags; neither constructor sets the result hook.
 */
using Mint.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Reactive.Linq;

namespace Mint
{
    class WavelengthControlOptions
    {
        public bool IsBackground {get; set;}
        /// <summary>
        /// Receives the calculation result so a caller can alter it; null unless assigned.
        /// </summary>
        public Action<WavelengthCalculationResult> CalulationResultModificationHook {get; set;}
        public bool IgnoreSeparation {get; set;}
        public bool DontTouchShutterOnInteractionChange { get; set; }
        public WavelengthControlOptions()
        {
        }
        public WavelengthControlOptions(WavelengthData wavelengthData)
        {
            IsBackground = wavelengthData.SetForBackground;
            IgnoreSeparation = wavelengthData.IgnoreSeparation;
            DontTouchShutterOnInteractionChange = wavelengthData.DontTouchShutterOnInteractionChange;
        }
    }

}
