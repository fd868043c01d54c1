/*
 * Passes the intended listener count to ListenerConnection without adding behavior.
 */
namespace RemotingRedirectionProvider
{
    using CommModHelpers;

    public class RequestConnectionManager : ListenerConnection
    {
        public RequestConnectionManager(int intendedListeners)
            : base(intendedListeners)
        { 
        }
    }
}
