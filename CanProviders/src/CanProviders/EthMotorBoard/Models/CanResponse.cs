/*
 * Carries one parsed motor-board reply as a success flag, a single byte and an eight-byte payload.
 */
namespace CanProviders.EthMotorBoard.Models
{
    public class CanResponse
    {
        public bool Success { get; set; }
        public byte DataByte { get; set; }
        public byte[] Data { get; set; }
    }
}
