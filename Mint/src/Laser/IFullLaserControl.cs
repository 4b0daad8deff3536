using Mint.Services;

namespace Mint.Laser
{
    /// <summary>
    /// The server's laser control: the REST contract and the output control the shutter interlock uses.
    /// </summary>
    internal interface IFullLaserControl : ILaserService, ILaserOutputControl
    {
    }
}
