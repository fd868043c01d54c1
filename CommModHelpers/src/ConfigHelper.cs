using System;

using System.Configuration;
using System.IO;
using System.Xml;


namespace CommModHelpers
{
    public class ConfigHelper
    {
        private XmlDocument _config;

        /// <summary>
        /// Instanciates a Xmldocument for later use. The configFile is asumed to be in the same path as the
        /// .NET client. Localpath + filename must be valid, throws exception if not.
        /// </summary>
        /// <param name="filename"></param>
        public ConfigHelper(string filename)
        {
            // Path.Combine returns filename unchanged when it is absolute; a relative name
            // resolves against the application base directory, not the current working directory.
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);
            FileInfo configFileInfo = new FileInfo(configFile);
            // Checked up front so the exception carries the full resolved path instead of
            // surfacing later from Load.
            if (!configFileInfo.Exists)
                throw new FileNotFoundException(configFileInfo.FullName);

            _config = new XmlDocument();
            _config.Load(configFileInfo.FullName);
        }

        /// <summary>
        /// Use this if you already have a XmlDocument, eg a XmlFragment received from your 
        /// server.
        /// </summary>
        public ConfigHelper()
        {
        }

        /// <summary>
        /// Selects a single node from the loaded config via an XPath expression. Throws if no node is found.
        /// </summary>
        /// <param name="xpathExpression"></param>
        /// <returns></returns>
        public XmlNode GetNodeFromConfig(string xpathExpression)
        {
            // Returns the first match in document order. A miss becomes
            // ConfigurationErrorsException, so callers handle one exception type for every missing
            // config entry.
            XmlNode node = _config.SelectSingleNode(xpathExpression);
            if (node == null)
                throw new
                    ConfigurationErrorsException(string.Format("Error retrivening node from config via xpath expression \"{0}\"", xpathExpression));
            return node;
        }

        /// <summary>
        /// Same as GetNodeFromConfig, but with different XmlDocument (you pass in the doc
        /// as a parameter).
        /// </summary>
        /// <param name="config"></param>
        /// <param name="xpathExpression"></param>
        /// <returns></returns>
        public XmlNode GetNodeFromConfig(XmlDocument config, string xpathExpression)
        {
            XmlNode node = config.SelectSingleNode(xpathExpression);
            if (node == null)
                throw new
                    ConfigurationErrorsException(string.Format("Error retrivening node from config via xpath expression \"{0}\"", xpathExpression));
            return node;
        }

        public XmlNode GetChildNode(XmlNode node, string xpathExpression)
        {
            // Evaluated relative to node, so "add" only searches the children of node, not the
            // whole document.
            XmlNode childNode = node.SelectSingleNode(xpathExpression);
            if (childNode == null)
                throw new ConfigurationErrorsException("Error retriveing childnode via xpath expression. " +
                    node.LocalName + "\r\n" + xpathExpression);
            return childNode;

        }
        public string GetAttributeValue(XmlNode node, string name)
        {
            // Attributes is null for node kinds that cannot carry attributes, and that counts as a
            // missing attribute. An empty value "" is returned; only an absent attribute throws.
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            string val = attribute == null ? null : attribute.Value;
            if (val == null)
                throw new ConfigurationErrorsException("Error reading attribute value. " + node.LocalName + "\r\n" + name);
            return val;
        }

        /// <summary>
        /// Retrieves a value from a key based XmlNode. See below for example.
        /// 
        /// i.e.
        /// <user>
        ///		<add key="DBprofileID" value="0" />
        ///		<add key="UserID" value="user01" />
        ///	</user>
        ///	
        ///	GetChildNodeValueFromKey(node[parent of add tags], "DBprofileID") returns "0"
        /// </summary>
        /// <param name="keyValueBasedParentNode"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetChildNodeValueFromKey(XmlNode keyValueBasedParentNode, string key)
        {
            // For key "UserID" the expression is add[@key = "UserID"]. If keys repeat, the first
            // matching add wins. A missing add element and a missing value attribute both throw.
            return GetAttributeValue(GetChildNode(keyValueBasedParentNode,
                String.Format("add[@key = \"{0}\"]", key)), "value");
        }
    }
}
