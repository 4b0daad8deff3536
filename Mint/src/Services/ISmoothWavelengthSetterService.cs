/*
 * Declares the WCF REST contract for smooth wavelength scans, where the output sweeps between two
 * wavelengths at a requested speed. A client can first ask a calculator for the fastest feasible
 * speed, then start a scan with MoveFromAToB and poll /Status while it runs. It ends the scan with
 * one of three stop calls that differ in where the motors come to rest. Every call except /Status
 * is a PUT that carries its parameters in the body.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mint.Abstractions;
using System.ComponentModel;

namespace Mint.Services
{
    [ServiceContract]
    public interface ISmoothWavelengthSetterService
    {
        /// <summary>
        /// The verbatim string keeps its backslashes, so the text holds \#### literally ahead of
        /// its Markdown tables. Repeats counts legs: 1 ends at EndWavelength, 2 returns to
        /// StartWavelength, and 3 ends at EndWavelength again. For MaxSpeedError, a 0.5 nm step at
        /// 10 nm/s gives a DurationWithOptimalSpeed of 0.05 s, so a value of 0.1 lets each
        /// segment's duration differ by less than 0.005 s. When IsSuccess is false the scan cannot
        /// be performed, and ErrorMessage gives the reason.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/MoveFromAToB", Method = "PUT")]
        [Description(@"
Starts smooth wavelength scan.
\#### Parameters


| Parameter   |      Explanation      |  Recommended default value |
|:----------:|:-------------:|:------:|
|  MaxMotorPositionError|Max allowable motor position error on segment end in speed/acceleration calculations in steps.    | 16 |
|  StartWavelength |Starting wavelength from which the scan will be performed. |  |
|  EndWavelength |Pair for StartWavelength. |  |
|  Repeats |Value of 1 means to move from StartWavelength to EndWavelength and stop there, 2 – move to EndWavelength and back again, and so on.|  |
|  Interaction |Interaction that will be used (same usage as when setting wavelength). Multi-interaction scan is currently not implemented.|  |
|  CustomWavelengthStepSize |Step size in nanometers used for calibration curve segmentation. In general, use bigger step size for longer wavelengths and faster speeds.| 0 (auto select by algorithm) |
|  IgnoreSeparationConfiguration |If true, motors that should be moved because of separation calibration will be ignored.| false |
|  NanometersPerSeconds |Speed of scan. Speed will be slower on range ends, where motors have to accelerate from standing position or stop. Parameter **MaxSpeedError allows** to have non-constant movement speed.| <=Max possible speed |
|  MaxSpeedError |Value of x means that any segment can have slower/faster speed, as long as duration difference is smaller than x*DurationWithOptimalSpeed, where DurationWithOptimalSpeed=WavelengthStepSize/ NanometersPerSeconds.  If you application requires constant scan speed, use small positive value, otherwise you might be able to reach higher speeds with large value.| 0.1 or 20 if constant speed |
|  CollectMotorPositionsDebugInfo |Actual motor positions will be collected during scan with high frequency. At the end of each repeat file containing actual and ideal positions for all motors will be written to folder \Temporary\SmoothSetterDebug (relative to server executable). Data can viewed with WinTopas4 Smooth Scanner tool (MISC tab) by dragging file on graph to check whether scan is sufficiently accurate.|  |
|  SelectMaxSpeedFastOnServerSide |Select max possible speed on server side. Shortened binary search is used, so selected speed might be up to 25% slower than fastest possible. Behavior likely to change in future versions.| false |


\#### Returned properties


| Name    |   Explanation    | 
|:----------:|:-------------:|
|  IsSuccess| True if requested scan can be performed.|
|  ErrorMessage| If IsSuccess is false, contains reason why scan can not be performed.|

")]

        SmoothWavelengthSetterResult MoveFromAToB(SmoothWavelengthSetterParams wavelengthData);


        /// <summary>
        /// This call halts at once. /StopScanOnEndpoint waits until the scan reaches either end of
        /// the range, and /StopScanOnStartingPosition waits until the motors are back at the start.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanImmediately", Method = "PUT")]
        [Description("Stops currently running scan immediately.")]
        void StopScanImmediately();

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanOnEndpoint", Method = "PUT")]
        [Description("Stops currently running scan on either end of range.")]

        void StopScanOnEndpoint();

        [OperationContract]
        [WebInvoke(UriTemplate = "/StopScanOnStartingPosition", Method = "PUT")]
        [Description("Stops currently running scan on starting position.")]

        void StopScanOnStartingPosition();

        /// <summary>
        /// Takes the same parameter meanings as MoveFromAToB and returns a computed maximum speed
        /// for a one-way sweep. The /CalculateMaxPossibleSpeedForSmoothMovementRoundTrip variant
        /// covers going to the end wavelength and back.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CalculateMaxPossibleSpeedForSmoothMovement", Method = "PUT")]
        [Description("Calculates max possible speed for scan with passed parameters, from start wavelength to end wavelength. See parameters description at \\MoveFromAToB for more information.")]

        SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovement(SmoothWavelengthSetterCalculatorParams wavelengthData);

        [OperationContract]
        [WebInvoke(UriTemplate = "/CalculateMaxPossibleSpeedForSmoothMovementRoundTrip", Method = "PUT")]
        [Description("Calculates max possible speed for scan with passed parameters, from start wavelength to end wavelength and back again. See parameters description at \\MoveFromAToB for more information.")]
        SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(SmoothWavelengthSetterCalculatorParams wavelengthData);

        /// <summary>
        /// A GET with no arguments, suited to polling while a scan runs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Status")]
        [Description("Get status of smooth wavelength setter.")]

        SmoothWavelengthSetterStatus GetStatus();
    }
}
