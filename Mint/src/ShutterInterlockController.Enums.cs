/*
 * Enumerates the reasons a shutter close can be requested. The partial controller class also nests
 * its control modes: a real one and a _Fake variant.
 */
using MemBus;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Laser;
using Mint.Services;
using System;

namespace Mint
{
    public enum CloseShutterReason
    {
        SetWavelength,
        MotorForbiddenRange,
        MotorHoming,
        External,
        PumpConfigurationMismatch,
        AmbientSensorOutOfRange
    }

    public partial class ShutterInterlockController : IDisposable
    {
        public enum ShutterControlModeEnum
        {
            MagnetOnButtonFromFBOrSoft,
            MagnetOnButtonFromFBOrSoft_Fake,
        }
    }
}
