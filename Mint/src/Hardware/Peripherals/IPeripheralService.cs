/*
 * Minimal contract for a disposable peripheral that can be connected.
 */
using System;

namespace Mint.Hardware.Peripherals
{
    interface IPeripheralService : IDisposable
    {
        void Connect();
    }
}
