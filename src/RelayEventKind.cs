/*
 * Four event kinds: connected, disconnected, message and fatal.
 */
namespace UnityAC
{
    internal enum RelayEventKind
    {
        Connected,
        Disconnected,
        Message,
        Fatal
    }
}
