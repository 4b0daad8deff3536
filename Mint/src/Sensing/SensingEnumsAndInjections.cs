/*
 * Declares enums for sensor hardware, sensor type, sensor location and diode sockets. It also
 * declares the injection interfaces through which ambient sensor, power feedback and power meter
 * code receives configuration, boards, motors and laser state. Service-level injections hand over
 * the shared SensingConfiguration, while per-item injections look up their own configuration by
 * index.
 */
using MemBus;
using Mint;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware.EthMotorBoardV0;
using Mint.OpticalSystem;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Mint.Sensing
{
    public enum AbmientSensorHardwareType
    {
        EthMotorBoardDigital = 0,
        EthMotorBoardADCThermistor10k_V0 = 1,
        Demo = 2,
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1602:Enumeration items should be documented", Justification = "Enum values are given in API")]
    public enum AmbientSensorType
    {
        Temperature = 0,
        Humidity = 1,
    }

    public enum EthMotorBoardDigitalSensorLocation
    {
        First = 0,
        Second = 1,
    }

    public enum EthMotorBoardDiodeSocketEnum
    {
        A0 = 0,
        A1 = 1,
        A2 = 2,
        A3 = 3,
        A4 = 4,
        A5 = 5,
        A6 = 6,
        A7 = 7,
    }

    public interface IAmbientSensorsServiceInjection
    {
        SensingConfiguration Configuration { get; }
        Dictionary<int, EthTopasBoard> EthMotorBoards { get; }
    }

    /// <summary>
    /// Filter contract: feed timestamped samples through OnNewData, then read the latest value and
    /// speed estimates. SetParams sets two coefficients and Clear empties the filter.
    /// </summary>
    internal interface IFilter1D
    {
        void OnNewData(DateTime timestamp, double value);
        double LastEstimate { get; }
        double LastSpeedEstimate { get; }
        void SetParams(double a, double b);
        void Clear();
    }

    /// <summary>
    /// The per-item and service-level feedback injections share MaybeGetMotor and the out-of-band
    /// multiplier; they differ only in where configuration comes from.
    /// </summary>
    internal interface IPowerFeedbackInjection
    {
        PowerFeedbackConfiguration Configuration(int index);
        CommonMotorClientBase MaybeGetMotor(int index);
        double MeasuredPowerOutOfBandMultiplier { get; }
    }

    public interface IPowerFeedbacksServiceInjection
    {
        SensingConfiguration Configuration { get; }
        CommonMotorClientBase MaybeGetMotor(int index);
        double MeasuredPowerOutOfBandMultiplier { get; }
    }

    /// <summary>
    /// Per-meter injection giving output and shutter state, reference measurements and the meter's
    /// own configuration by index. It also provides lookups for motors and ambient sensor data by
    /// index.
    /// </summary>
    public interface IPowerMeterInjection
    {
        Mint.Services.OutputData Output { get; }
        Mint.Abstractions.ShutterInterlockState Shutters { get; }
        double ExpectedPowerMultiplier { get; }
        bool IsLaserOutputOpenOrUnknown { get; }
        int? LaserPulsePicker { get; }
        PowerScanner.src.MeasurementData.AllInteractionsPowerData ReferenceMeasurements { get; }
        PowerMeterConfiguration Configuration(int index);
        CommonMotorClientBase MaybeGetMotor(int index);
        Mint.Services.AmbientSensorData MaybeGetAmbientSensorData(int ambientSensorIndex);
    }

    /// <summary>
    /// Service-wide counterpart that also supplies laser state, the active optical configuration
    /// name, the calibration files directory, the Ethernet boards and the ambient sensor service.
    /// </summary>
    public interface IPowerMetersServiceInjection
    {
        SensingConfiguration Configuration { get; }
        Mint.Services.OutputData Output { get; }
        Mint.Services.FullLaserState LaserState { get; }
        Mint.Abstractions.ShutterInterlockState Shutters { get; }
        string CurrentlyActiveOpticalConfigurationName { get; }
        string CalibrationFilesDirectory { get; }
        Dictionary<int, EthTopasBoard> EthMotorBoards { get; }
        CommonMotorClientBase MaybeGetMotor(int index);
        Mint.Services.IAmbientSensorsService AmbientSensorsService { get; }
    }

    public enum PowerMeterHardwareEnum
    {
        Fode = 0,
        Ophir = 1,
        FromSpectrometer = 2,
        Demo = 3,
        EthMotorBoard = 4,
    }

    public enum PowerMeterPurposeEnum
    {
        MeasurePower = 0,
        AlignBeam = 1,
    }
}
