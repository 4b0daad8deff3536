/*
 * Carries a single flag that controls shutter handling during wavelength change execution.
 */
namespace Mint
{
    class WavelengthChangeExecutionOptions
    {
        public bool DontTouchShutterOnInteractionChange { get; set; }
    }
}
