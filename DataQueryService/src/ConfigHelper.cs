using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Configuration;

namespace DataQueryService {
    /// <summary>
    /// Helper class for reading a XmlConfiguration
    /// </summary>
    public class ConfigHelper {
        /// <summary>
        /// The document stays null when the parameterless constructor is used, so the lookups and
        /// Write that use it cannot be called on such an instance.
        /// </summary>
        private XmlDocument _config = null;
        private string _fullname;

        #region CTor
        /// <summary>CTor</summary>
        /// <param name="path">path to file</param>
        /// <param name="filename">filename</param>
        public ConfigHelper(string path, string filename) {
            // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
            // filename ignores path.
            FileInfo file = new FileInfo(Path.Combine(path,filename));
            if(!file.Exists) {
                throw new FileNotFoundException(file.FullName);
            }

            _config = new XmlDocument();
            _fullname = file.FullName;
            _config.Load(file.FullName);
        }

        /// <summary>CTor Takes a filepath relative to the application base directory</summary>
        public ConfigHelper(string filename) {
            // An absolute filename, such as the AppDomain configuration file path, overrides the
            // base directory here as well.
            FileInfo file = new FileInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename));
            if (!file.Exists) {
                throw new FileNotFoundException(file.FullName);
            }

            _config = new XmlDocument();
            _fullname = file.FullName;
            _config.Load(file.FullName);
           
        }

        /// <summary>CTor</summary>
        public ConfigHelper() { }
        #endregion
        
        #region GetNodes
        /// <summary>
        /// Using the loaded xmldocument it selects a single node using the provided xpath expression
        /// </summary>
        /// <param name="xpathExpression">an xpath expression used in selecting a single node from the loaded xmldocument</param>
        /// <returns>the requested xml node</returns>
        /// <exception cref="ConfigurationErrorsException">Thrown if no node matching the expression could be found</exception>
        public XmlNode GetNodeFromConfig(string xpathExpression) {
            // A missing node throws instead of returning null, so callers never need to check for
            // null.
            XmlNode node = _config.SelectSingleNode(xpathExpression);

            if (node == null) {
                throw new ConfigurationErrorsException(
                    string.Format("Error retrivening node from config via xpath expression \"{0}\"",
                    xpathExpression));
            }

            return node;
        }
        
        /// <summary>
        /// This overload works on any supplied document and ignores the loaded one.
        /// </summary>
        public XmlNode GetNodeFromConfig(XmlDocument config,string xpathExpression) {
            XmlNode node = config.SelectSingleNode(xpathExpression);

            if (node == null) {
                throw new ConfigurationErrorsException(
                    string.Format("Error retrivening node from config via xpath expression \"{0}\"",
                    xpathExpression));
            }

            return node;
        }

        /// <summary>
        /// Retrieves a child node of a specific node.
        /// </summary>
        /// <param name="node">the parent node</param>
        /// <param name="xpathExpression">an xpath expression used in selecting a single node from the parent node</param>
        /// <returns>the requested child node</returns>
        /// <exception cref="ConfigurationErrorsException">Thrown if no child node matching the expression could be found</exception>

        public XmlNode GetChildNode(XmlNode node, string xpathExpression) {
            XmlNode n = node.SelectSingleNode(xpathExpression);

            if (n == null) {
                throw new ConfigurationErrorsException("Error retriveing childnode via xpath expression. " + node.LocalName + "\r\n" + xpathExpression);
            }

            return n;
        }

        /// <summary>
        /// Retrieves the attribute value of a xml node by its name attribute.
        /// </summary>
        /// <param name="node">the node containing the attribute</param>
        /// <param name="name">the name of the attribute tobe read</param>
        /// <returns>the value of the attribute named </returns>
        public string GetAttributeValue(XmlNode node, string name) {
            // A missing attribute and an empty value are treated differently: only a missing
            // attribute throws, and an empty string is returned as is.
            string value = node.Attributes[name] == null ? null : node.Attributes[name].Value;

            if (value == null) {
                throw new ConfigurationErrorsException("Error reading attribute value. " + node.LocalName + "\r\n" + name);
            }

            return value;

        }
        #endregion

        #region Set and Get Values

        /// <summary>Retrieves value of a child node with the key attribute equal to the parameter key</summary>
        /// <param name="keyValueBasedParentNode">The node in which the childnode are selected</param>
        /// <param name="key">Must equal the childnodes key attribute</param>
        /// <returns></returns>
        public string GetChildNodeValueFromKey(XmlNode keyValueBasedParentNode, string key) {
            // The key is put inside a double-quoted XPath literal, so a key containing a double
            // quote breaks the expression.
            string xpath = string.Format("add[@key = \"{0}\"]",key);
            return GetAttributeValue(GetChildNode(keyValueBasedParentNode, xpath), "value");
        }

        /// <summary>Sets value of a child node with the provided key attribute</summary>
        /// <param name="keyValueBasedParentNode">The node in which the childnode are selected</param>
        /// <param name="key">Must equal the childnodes key attribute</param>
        /// <param name="value">The new value</param>
        public void SetChildNodeValueWithKey(XmlNode keyValueBasedParentNode, 
                                             string key, 
                                             string value) {

            string xpath = string.Format("add[@key = \"{0}\"]", key);
            SetValue(GetChildNode(keyValueBasedParentNode,xpath), value);
        }

        /// <summary>Sets value of a node with a "value" attribute.</summary>
        /// <param name="node">Node with a value attribute</param>
        /// <param name="value">value of new attribute value</param>
        public void SetValue(XmlNode node, string value) {
            SetValue(node,"value", value);
        }

        /// <summary>Sets an attribute value of a node</summary>
        /// <param name="node">the node containing the attribute</param>
        /// <param name="key">attribute name</param>
        /// <param name="value">attribute value</param>
        public void SetValue(XmlNode node, string key, string value) {
          
            // Only existing attributes are updated; this method never creates a missing attribute.
            if (node.Attributes[key] == null) {
                throw new ConfigurationErrorsException("Error writing attribute value. " + node.LocalName);
            }

            node.Attributes[key].Value = value;
        }
        #endregion

        /// <summary>
        /// Writes the memory configuration document to disk.
        /// </summary>
        public void Write() {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CloseOutput = true;
            settings.Indent = true;

            XmlWriter writer = null;

            try {
                
                // This overwrites the file the document was loaded from, so the loading
                // constructor must have set the full name.
                writer = XmlWriter.Create(_fullname,settings);
                _config.WriteTo(writer);

            } finally {
                if (writer != null) {
                    // CloseOutput makes closing the writer also close the underlying file.
                    writer.Close();
                }
            }
        }
    }
}
