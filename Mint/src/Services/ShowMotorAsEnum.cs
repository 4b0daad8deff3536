using System.Reactive.Linq;

namespace Mint.Services
{
    /// <summary>
    /// How to display this motor in Mint app when it's in state 'connected to lower level hardware service' (winusb driver)
    /// </summary>
    public enum ShowMotorAsEnum
    {
        /// <summary>
        /// Default comes first, so it is the zero value of this enum.
        /// </summary>
        Default,
        NamedPositionsToggleButtons,
        NamedPositionsComboBox,
        DecideYourself

    }
}
