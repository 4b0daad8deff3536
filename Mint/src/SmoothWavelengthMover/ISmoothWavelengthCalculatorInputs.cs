/*
 * Gives the smooth wavelength calculator per-motor physical parameters keyed by motor index,
 * conversion of calculated positions to steps, and motor names by index.
 */
using System.Collections.Generic;
using Mint.Services;

namespace Mint.SmoothWavelengthMover
{
    internal interface ISmoothWavelengthCalculatorInputs
    {
        Dictionary<int, PhysicalMotorParameters> PhysicalMotorParameters { get; }

        int ConvertPositionToStepsIfInUnits(int motorIndex, MotorPositionCalculationResult pos);

        string GetMotorNameFromIndex(int index);
    }
}
