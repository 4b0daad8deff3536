using System;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Maps a section and socket address to the flat motor index used by the native calls.
    /// </summary>
    static class MotorAddressExtensionsForTopas3
    {
        /// <summary>
        /// Motors in each board section are indexed as follows:
        /// Index = BoardSection * sockets-per-section-in-section + SocketSection
        /// </summary>
        public static byte GetIndex(this MotorAddress address)
        {
            // Three sockets per section, so section 2, socket 1 gives index 7. The cast to byte
            // wraps for sections above 85.
            return (byte)(address.Section * SocketsInSection + address.Socket);
        }

        /// <summary>
        /// Not readonly, but it must match the board's socket count for indexes to be right.
        /// </summary>
        static int SocketsInSection = 3;
    }
}
