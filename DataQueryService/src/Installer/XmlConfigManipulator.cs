/*
 * Reads and edits settings in the service's two configuration files through the lazily created
 * helpers inherited from ConfigKeeper. Each method starts from an XPath-style lookup of a named
 * element and steps down one named child at a time. It then reads or sets an attribute, inner text
 * or keyed child value. Edits build up on the cached helpers. WriteToDisk then calls Write only on
 * the helpers that some method has opened, so one manipulator can gather several changes before a
 * single write.
 */
using System.Xml;

namespace DataQueryService.Installer
{
    public class XmlConfigManipulator : ConfigKeeper
    {

        public XmlConfigManipulator(string targetPath)
            : base(targetPath)
        {
        }

        /// <summary>
        /// Turns the flag into the literal text true or false in the sendDisconnectedMail element,
        /// which sits under the messaging transports receiver of the web services section.
        /// </summary>
        public void SetErrorMailPermission(bool sendDisconnectedMail)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//microsoft.web.services3");
            n = config.GetChildNode(n, "messaging");
            n = config.GetChildNode(n, "transports");
            n = config.GetChildNode(n, "add");
            n = config.GetChildNode(n, "receiver");
            n = config.GetChildNode(n, "sendDisconnectedMail");
            if (sendDisconnectedMail)
            {
                n.InnerText = "true";
            }
            else
            {
                n.InnerText = "false";
            }
        }

        /// <summary>
        /// Reads the username attribute from the security provider data of the remoting channel's
        /// client provider. GetPassword walks the same path to read the password attribute, and
        /// SetUserCredentials writes both attributes there.
        /// </summary>
        public string GetUsername()
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//system.runtime.remoting");
            n = config.GetChildNode(n, "application");
            n = config.GetChildNode(n, "channels");
            n = config.GetChildNode(n, "channel");
            n = config.GetChildNode(n, "clientProviders");
            n = config.GetChildNode(n, "provider");
            n = config.GetChildNode(n, "securityProviderData");
            return config.GetAttributeValue(n, "username");
        }

        public string GetPassword()
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//system.runtime.remoting");
            n = config.GetChildNode(n, "application");
            n = config.GetChildNode(n, "channels");
            n = config.GetChildNode(n, "channel");
            n = config.GetChildNode(n, "clientProviders");
            n = config.GetChildNode(n, "provider");
            n = config.GetChildNode(n, "securityProviderData");
            return config.GetAttributeValue(n, "password");
        }

        /// <summary>
        /// The port is the port attribute of the channel element itself, one level above the client
        /// providers. It is handled as a string throughout.
        /// </summary>
        public string GetInPort()
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//system.runtime.remoting");
            n = config.GetChildNode(n, "application");
            n = config.GetChildNode(n, "channels");
            n = config.GetChildNode(n, "channel");
            return config.GetAttributeValue(n, "port");
        }

        /// <summary>
        /// Stores the value exactly as given; no parsing or range check of the port happens in this
        /// method.
        /// </summary>
        public void SetInPort(string port)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//system.runtime.remoting");
            n = config.GetChildNode(n, "application");
            n = config.GetChildNode(n, "channels");
            n = config.GetChildNode(n, "channel");
            config.SetValue(n, "port", port);
        }


        /// <summary>
        /// Writes the credentials to three places so the two files agree: the remoting security
        /// provider data, the default mail sender display name (username only), and the client
        /// token in the policy file.
        /// </summary>
        public void SetUserCredentials(string username, string password)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//system.runtime.remoting");
            n = config.GetChildNode(n, "application");
            n = config.GetChildNode(n, "channels");
            n = config.GetChildNode(n, "channel");
            n = config.GetChildNode(n, "clientProviders");
            n = config.GetChildNode(n, "provider");
            n = config.GetChildNode(n, "securityProviderData");
            config.SetValue(n, "username", username);
            config.SetValue(n, "password", password);

            //set the email sender setting
            n = config.GetNodeFromConfig("//MailSettings");
            n = config.GetChildNode(n, "DefaultSendSettings");
            config.SetChildNodeValueWithKey(n, "displayname", username);

            //set the username and password in the wse3policyCache.config file as well
            ConfigHelper policyConfig = this.PolicyConfig;
            n = policyConfig.GetNodeFromConfig("//policies");
            n = policyConfig.GetChildNode(n, "policy");
            n = policyConfig.GetChildNode(n, "usernameSecurity");
            n = policyConfig.GetChildNode(n, "clientToken");
            n = policyConfig.GetChildNode(n, "username");
            policyConfig.SetValue(n, "username", username);
            policyConfig.SetValue(n, "password", password);
        }

        /// <summary>
        /// Stores the name as the RunAsUser keyed value under C5UserSettings; GetServicename reads
        /// that same key back.
        /// </summary>
        public void SetServicename(string servicename)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//C5XALDataConnection");
            XmlNode userSettingsNode = config.GetChildNode(n, "C5UserSettings");
            config.SetChildNodeValueWithKey(userSettingsNode, "RunAsUser", servicename);
        }

        public string GetServicename()
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//C5XALDataConnection");
            XmlNode userSettingsNode = config.GetChildNode(n, "C5UserSettings");
            return config.GetChildNodeValueFromKey(userSettingsNode, "RunAsUser");
        }

        /// <summary>
        /// Splits its inputs over two child sections: the install path and executable name go to
        /// Settings, and the database name goes to C5UserSettings.
        /// </summary>
        public void SetC5AccessSetttings(string filename, string installpath, string databasename)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//C5XALDataConnection");
            XmlNode settingsNode = config.GetChildNode(n, "Settings");
            XmlNode userSettingsNode = config.GetChildNode(n, "C5UserSettings");
            config.SetChildNodeValueWithKey(settingsNode, "DefaultC5InstallDir", installpath);
            config.SetChildNodeValueWithKey(settingsNode, "Executable", filename);
            config.SetChildNodeValueWithKey(userSettingsNode, "C5AccountingName", databasename);
        }

        /// <summary>
        /// Sets MapNetworkDrive to the literal text true together with the share name; nothing in
        /// this class sets it back to false.
        /// </summary>
        public void SetC5NetworkSettings(string networksharename)
        {
            ConfigHelper config = this.BrabenoConfig;
            XmlNode n = config.GetNodeFromConfig("//C5XALDataConnection");
            XmlNode settingsNode = config.GetChildNode(n, "Settings");
            config.SetChildNodeValueWithKey(settingsNode, "MapNetworkDrive", "true");
            config.SetChildNodeValueWithKey(settingsNode, "NetworkShare", networksharename);
        }

        /// <summary>
        /// Public entry to the protected WriteData, so callers outside the class hierarchy can
        /// write the edited files.
        /// </summary>
        public void WriteToDisk()
        {
            this.WriteData();
        }
    }
}
