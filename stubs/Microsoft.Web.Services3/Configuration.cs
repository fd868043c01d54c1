// Stand-in for WSE 3.0 (Microsoft.Web.Services3), which no package registry serves: its
// configuration section, microsoft.web.services3, read as the code beside it needs it.
using System;
using System.Configuration;
using System.Xml;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3.Configuration
{
    /// <summary>
    /// Handler of the microsoft.web.services3 section: policy/@fileName, the security token
    /// managers under security/securityTokenManager, the transports under messaging/transports.
    /// </summary>
    public class WebServicesConfiguration : IConfigurationSectionHandler
    {
        private static UsernameTokenManager usernameTokenManager;
        private static bool usernameTokenManagerRead;

        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }

        internal static XmlNode Section
        {
            get { return ConfigurationManager.GetSection("microsoft.web.services3") as XmlNode; }
        }

        internal static string Attribute(string path, string name)
        {
            XmlElement element = Section == null ? null : Section.SelectSingleNode(path) as XmlElement;
            return element == null || !element.HasAttribute(name) ? null : element.GetAttribute(name);
        }

        /// <summary>
        /// The policy file that configuration names.
        /// </summary>
        internal static string PolicyFile
        {
            get { return Attribute("policy", "fileName"); }
        }

        /// <summary>
        /// The configured manager of username tokens, or null when none is configured.
        /// </summary>
        internal static UsernameTokenManager UsernameTokenManager
        {
            get
            {
                if (!usernameTokenManagerRead)
                {
                    XmlElement add = Section == null ? null
                        : Section.SelectSingleNode("security/securityTokenManager/add[@localName='UsernameToken']") as XmlElement;
                    if (add != null)
                    {
                        usernameTokenManager = (UsernameTokenManager)Activator.CreateInstance(
                            Type.GetType(add.GetAttribute("type"), true), add.ChildNodes);
                    }
                    usernameTokenManagerRead = true;
                }
                return usernameTokenManager;
            }
        }
    }
}
