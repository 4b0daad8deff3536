/*
 * Numbers the Piezo board registers by range: 1–14 for identification, checksums, boot and reset,
 * and 257–262 for high voltage, temperatures, fan and shield. From 513 come slip-stick motion
 * registers, and from 768 PID and quadrant feedback.
 */
namespace Mint.Hardware.PiezoV0
{
    internal enum Registers
    {
        HardwareVersion = 1,
        FirmwareVersion = 2,
        BootloaderVersion = 3,
        FirmwareType = 4,
        StorageType = 5,
        CRC8Bootloader = 6,
        CRC8Firmware = 7,
        CRC8Storage = 8,
        CRC32Bootloader = 9,
        CRC32Firmware = 10,
        CRC32Storage = 11,
        BootFlag = 12,
        ResetMcu = 13,
        FPGAFirmwareVersion = 14,
        HighVoltageEnable = 257,
        HighVoltageMax = 258,
        HighVoltageTransistorTemperature = 259,
        McuTemperature = 260,
        FanControl = 261,
        ShieldOff = 262,
        SlipStickCycles = 513,
        Voltage = 514,
        SlipStickStatus = 515,
        SlipStickStop = 516,
        ActiveAxisCount = 517,
        SlipStickAbsolutePosition = 518,
        SlipStickAbsolutePositionObsolete = 519,
        SlipStickAbsolutePositionNoMovement = 520,
        CanChannel = 768,
        PidPCoefficient = 769,
        PidICoefficient = 770,
        PidDCoefficient = 771,
        PidEnable = 772,
        PidSign = 773,
        QuadrantSignal = 774,
        PidSetpoint = 775,
        PidError = 776,
        PidIntegralSum = 777,
        PidDifferenceInput = 778,
        PidLastInput = 779,
        QuadrantCanId = 780,
        QuadrantCanRegister = 781,
        AxisType = 782,
        QuadIndex = 783,
        PidFrequency = 784,
        SlipStickPidLimit = 785,
        /// <summary>
        /// These two sit after the PID block but belong to the 5xx range, and DacRampSpeed (521) is
        /// lower than DacRampEnable (522); the explicit values, not the listing order, fix each
        /// number.
        /// </summary>
        DacRampEnable = 522,
        DacRampSpeed = 521,
    }
}
