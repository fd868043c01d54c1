/*
 * Static accessors for the calling client's identity on Thread.CurrentPrincipal.
 * ClientIsAuthorized and GetCustomIdentity cast to CustomPrincipal and CustomIdentity, so they
 * throw InvalidCastException if another principal type is installed.
 */
namespace RemotingRedirectionProvider
{
    using System.Threading;
    using RemotingSecurityProvider;

    public class SecurityHelper
    {
        public static bool ClientIsAuthorized(string right)
        {
            CustomPrincipal principal = (CustomPrincipal)Thread.CurrentPrincipal;
            return principal.IsAuthorized(right);
        }

        public static bool ClientIsInRole(string role)
        {
            return Thread.CurrentPrincipal.IsInRole(role);
        }


        /// <summary>
        /// Redirector uses this name as the key into its client table.
        /// </summary>
        public static string GetClientUsername()
        {
            return Thread.CurrentPrincipal.Identity.Name;
        }

        public static CustomIdentity GetCustomIdentity()
        {
            return (RemotingSecurityProvider.CustomIdentity)Thread.CurrentPrincipal.Identity;
        }
    }
}
