using System;
using System.Security.Permissions;
using System.Xml;
using Microsoft.Web.Services3.Security.Tokens;

namespace DataQueryService {

    /// <summary>
    /// Validates the credentials of requests. The service will only accept a request if the credentials contained in the password node of the UsernameToken is correct. (i.e. equals the password node of the accepted user)
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public class AuthenticationManager : UsernameTokenManager {

        #region Ctor

        /// <summary>CTOR</summary>
        public AuthenticationManager() { }
        /// <summary>CTOR</summary>
        public AuthenticationManager(XmlNodeList xmlNodeList) : base(xmlNodeList) { }

        #endregion

        #region IPasswordProvider Members

        /// <summary>
        /// Authenticates UsernameTokens
        /// </summary>
        /// <param name="userName">The UsernameToken to be validated</param>
        /// <returns></returns>
        protected override string AuthenticateToken(UsernameToken userName) {
            // A null token is treated as a caller error, not as a failed login.
            if (userName == null) {
                throw new ArgumentNullException();
            }

            try {
                // A username containing a double quote is refused, because the name is placed
                // inside a double-quoted XPath literal below.
                if (userName.Username == null || userName.Username.Contains("\"")) {
                    return null;
                }

                // The users are read from this process's own configuration file, so every token
                // reloads that file from disk.
                string configSetupFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

                ConfigHelper helper = new ConfigHelper(configSetupFile);
                XmlNode userNode = helper.GetNodeFromConfig(string.Format("//Database/Authentication/Users/User[@username = \"{0}\"]",userName.Username));
                // The returned stored password is what the base manager compares with the token.
                // Null means rejection, and a missing user or attribute makes the helpers throw,
                // which ends as null below.
                return helper.GetAttributeValue(userNode, "Password");
            }
            catch (Exception) {
                return null;
            }
        }
        #endregion
    }
}
