/*
 * Broadcast sends a string to push listeners, and HasActiveListeners reports whether any are
 * connected.
 */
namespace Mint.WebSocket
{
    public interface IPushNotifications
    {
        void Broadcast(string message);
        bool HasActiveListeners { get; }
    }
}
