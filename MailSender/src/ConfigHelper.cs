using System;
using System.IO;
using System.Xml;
namespace MailSender
{
    /// <summary>
    /// Reads settings from configuration files.
    /// </summary>
   
    public class ConfigHelper
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so only the other constructor makes the
        /// GetNodeFromConfig(string) overload usable.
        /// </summary>
        XmlDocument _config;
	    
        /// <summary>
        /// initializes a new instance of the ConfigHelper class.
        /// </summary>
        /// <param name="filename">the filename of the configuration file. 
        /// Relative to the path of the execution.</param>
        public ConfigHelper(string filename)
        {
            // The file is resolved against the application base directory, not the current working
            // directory. If filename is already rooted, Path.Combine returns it unchanged, so the
            // full config file path passed in by Mail() still works.
            FileInfo configFileInfo = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename));
 
            // The check happens before anything is loaded, so a missing file surfaces as
            // FileNotFoundException carrying the full resolved path, not as an XML load error.
            if (!configFileInfo.Exists)
            {
                throw new FileNotFoundException(configFileInfo.FullName);
            }
 
            this._config = new XmlDocument();
            // Loading the whole document here means malformed XML fails at construction rather
            // than at the first lookup.
            this._config.Load(configFileInfo.FullName);
        }
        /// <summary>
        /// Initializes a new instance without loading a configuration file.
        /// </summary>
	    public ConfigHelper()
        {

        }

        /// <summary>
        /// Retrives the given node in the config file.
        /// </summary>
        /// <param name="xpathExpression">the node expression to retrive</param>
        public XmlNode GetNodeFromConfig(string xpathExpression)
        {
            // SelectSingleNode returns only the first match, so duplicate nodes are silently
            // ignored after the first.
            XmlNode node = this._config.SelectSingleNode(xpathExpression);
 
            // Missing nodes are reported as configuration errors instead of returning null, so
            // callers can chain lookups without null checks.
            if (node == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Error retrivening node from config via xpath expression \"{0}\"", xpathExpression));
            }
            return node;
        }

        /// <summary>
        /// Retrives the given node in the given config document.
        /// </summary>
        /// <param name="config">the config document to search</param>
        /// <param name="xpathExpression">the node expression to retrive</param>
        public XmlNode GetNodeFromConfig(XmlDocument config, string xpathExpression)
        {
            // This overload does not depend on the loaded document and works with an instance
            // built by the parameterless constructor.
            XmlNode node = config.SelectSingleNode(xpathExpression);
 
            if (node == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Error retrivening node from config via xpath expression \"{0}\"", xpathExpression));
            }
            return node;
        }

        /// <summary>
        /// Gets the inner node in the given node.
        /// </summary>
        public XmlNode GetChildNode(XmlNode node, string xpathExpression)
        {
            // The expression is evaluated relative to node, so a bare name like "SmtpSettings"
            // matches only direct children.
            XmlNode childNode = node.SelectSingleNode(xpathExpression);
 
            if (childNode == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Error retriveing childnode via xpath expression. " + node.LocalName + "\r\n" + xpathExpression);
            }
 
            return childNode;
        }

        /// <summary>
        /// Gets the value of a named attribute value.
        /// </summary>
        public string GetAttributeValue(XmlNode node, string name)
        {
            string value = node.Attributes[name] == null ? null : node.Attributes[name].Value;
 
            if (value == null)
            {
                throw new System.Configuration.ConfigurationErrorsException("Error reading attribute value. " + node.LocalName + "\r\n" + name);
            }

            return value;
        }

        /// <summary>
        /// Convenience method for GetChildNode and the GetAttributeValue method.
        /// </summary>
        public string GetChildNodeValueFromKey(XmlNode keyValueBasedParentNode, string key)
        {
            // The key is inserted between double quotes in the XPath expression, so a key
            // containing a double quote yields an invalid expression. For key "port" the
            // expression is add[@key = "port"], and its "value" attribute is returned.
            return GetAttributeValue(
                GetChildNode(keyValueBasedParentNode, string.Format("add[@key = \"{0}\"]", key))
                ,"value");
        }
    }
}
