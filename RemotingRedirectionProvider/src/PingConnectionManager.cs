/*
 * A ListenerConnection that passes its intended listener count straight to the base.
 */
namespace RemotingRedirectionProvider
{
    public class PingConnectionManager : ListenerConnection
    {
        public PingConnectionManager(int intendedListeners)
            : base(intendedListeners)
        {
            
        }
    }
}
