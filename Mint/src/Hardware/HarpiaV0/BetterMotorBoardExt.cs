/*
 * Lets each side's limit switch on an axis be ignored separately: both public setters feed one
 * read-modify-write of the axis's enable mask, where a cleared bit means that switch is ignored.
 */
using System.Reactive.Linq;
using Mint.Hardware.PiezoV0;

namespace Mint.Hardware.HarpiaV0
{
    class BetterMotorBoardExt : EvmeVia.Hardware.BetterMotorBoard
    {
        EvmeVia.Abstractions.ICyvotraCanProvider Cyvotra { get; }
        EvmeVia.Abstractions.ICyvotraCanSupplier CanHardware { get; }

        /// <summary>
        /// Passes the base a shim around the supplier, and also keeps the supplier and a second
        /// provider built from it.
        /// </summary>
        public BetterMotorBoardExt(EvmeVia.Abstractions.ICyvotraCanSupplier controller)
            : base(new CanProviders.CanProviderShim(controller))
        {
            CanHardware = controller;
            Cyvotra = new CanProviders.UniversalCanProvider(controller);
        }
        public BetterMotorBoardExt(EvmeVia.Abstractions.ICyvotraCanSupplier controller, EvmeVia.Abstractions.ILogger logger)
            : base(new CanProviders.CanProviderShim(controller), logger)
        {
            CanHardware = controller;
            Cyvotra = new CanProviders.UniversalCanProvider(controller);
        }

        /// <summary>
        /// This constructor leaves CanHardware and Cyvotra null.
        /// </summary>
        public BetterMotorBoardExt()
        {
        }

        public void SetLeftLimitSwitchIgnore(int index, bool ignore)
        {
            SetSingleLimitSwitchIgnore(index, false, ignore);
        }

        public void SetRightLimitSwitchIgnore(int index, bool ignore)
        {
            SetSingleLimitSwitchIgnore(index, true, ignore);
        }

        void SetSingleLimitSwitchIgnore(int index, bool isRight, bool ignore)
        {
            
            // Reading first keeps the other side's bit; e.g. mask 3 with the right switch ignored
            // gives 3 & ~2 = 1, so the left bit is untouched.
            int currentValue = GetLimitswitchEnable(index);


            // Bit 0 is the left switch and bit 1 is the right one.
            int bit = isRight ? 1 : 0;

            int newValue = ignore ? currentValue & ~(1 << bit) : currentValue | (1 << bit);

            SetLimitswitchEnable(index, newValue);

        }
        


    }
}
