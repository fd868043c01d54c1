/*
 * Defines the connection states of a listener and the two kinds of connection, with fixed integer
 * values that stay the same if members are reordered.
 */
namespace RemotingRedirectionProvider
{
    /// <summary>
    /// ConnectionListenerState Enum.
    /// </summary>
    public enum ConnectionListenerState
    {
        DEFAULT = 0,
        PENDING = 1,
        LISTENING = 2,
        DOING_REQUEST = 3,
        DISCONNECTED = 4
    };
    
    /// <summary>
    /// ConnectionType Enum.
    /// </summary>
    public enum ConnectionType
    {
        PING_CONNECTION = 0,
        REQUEST_CONNECTION = 1
    }
}
