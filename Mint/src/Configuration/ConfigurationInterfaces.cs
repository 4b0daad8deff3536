/*
 * Defines the contract for objects held by a configuration manager: each has an identity, a hash,
 * a deep clone, motor-name refresh and a MemBus subscriber for changes. Also names motor board
 * sockets, motor hardware families and piezo drive modes.
 */
using MemBus;
using System;

namespace Mint.Configuration
{
    public interface IConfigurationManagerClient<T>
    {
        string GUID { get; set; }
        string Name { get; set; }
        string CalculateHash();
        Func<int, string> GetMotorNameFunc { get; set; }
        void UpdateMotorNames();
        ISubscriber Changed { get; }
        T DeepClone();
    }

    public interface IHaveVersion
    {
        string Version { get; set; }
    }

    public enum MotorBoardSocket
    {
        M1 = 0,
        M2 = 1,
        M3 = 2,
        M4 = 3,
        M5 = 4,
        M6 = 5,
        M7 = 6,
        M8 = 7,
        M9 = 8,
        M10 = 9,
        M11 = 10,
        M12 = 11,
        /// <summary>
        /// None is 255, outside the zero-based M1–M12 range of 0–11, so it cannot collide with a
        /// socket index.
        /// </summary>
        None = 255,
    }

    public enum MotorsHardwareType
    {
        Invalid = 0,
        Demo = 1,
        Topas3_V0 = 3000,
        PI_V0 = 5000,
        Harpia_V0 = 6000,
        Eth_V0 = 7000,
        Piezo_V0 = 8000,
        Mixed_V0 = 100000,
    }

    public enum PiezoMotorTypeEnum
    {
        DirectControl = 0,
        SlipStick = 1,
    }
}
