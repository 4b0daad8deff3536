using System.Collections.Generic;

namespace BasicLaserInterface
{
    /// <summary>
    /// Common control of a pump laser, whatever its API: the laser clients and demo lasers implement it.
    /// </summary>
    public interface IBasicLaserControl
    {
        BasicLaserData GetBasicData();

        List<GeneralPreset> GetPresets();

        void GoToStandby();

        void ExecutePreset(int presetIndex);

        void EnableOutput();

        void DisableOutput();

        void SetPPDivider(int value);

        void SetAttenuatorPercentage(double value);

        void ShutDown();
    }
}
