using System;
using System.Reflection;
using System.Configuration;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using log4net;

namespace DataQueryService {
    /// <summary>
    /// The ConfigurationManager is used for setting the values of the BRABENO accourdiung to the application config file.
    /// </summary>
    public class ConfigurationManager {
        private static readonly ILog log = LogHelper.BrabenoLog.Instance.Log("ConfigurationManager");
        private DataQuerySoapService service;
        private string address;
        private string via;
        /// <summary>
        /// This field is static, so the last endpoint created by any instance is the one the
        /// EndpointReference property exposes.
        /// </summary>
        private static EndpointReference endpointReference;
        private string queryDataPath;
        private string runsAs;
        private string updateFilesDirectory;

        #region Constructor

        /// <summary>Reads the configuration file and sets variables</summary>
        public ConfigurationManager() {
            try {
                string assemblyPath = AppDomain.CurrentDomain.BaseDirectory;

                // Throws when the section is missing, so the RunAs, QueryDataPath and
                // UpdateFilesDirectory values rely on it being present.
                NameValueCollection settings = GetConfigSection("DataQueryService/Settings");
                runsAs = settings["RunAs"];
                queryDataPath = settings["QueryDataPath"];
                updateFilesDirectory = settings["UpdateFilesDirectory"];

                // Endpoints are read using the ConfigHelper from the
                // service application settings node in the configuration file.

                #region Get Endpoint Configuration Settings
                string configSetupFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

                // Endpoints come from a raw XML read of the same configuration file rather than
                // from the configuration API.
                ConfigHelper cHelper = new ConfigHelper(configSetupFile);
                // RunAs chooses the element name under EndpointConfigurations. For example, a
                // RunAs of "Prod" selects //Database/EndpointConfigurations/Prod.
                XmlNode node =
                    cHelper.GetNodeFromConfig(string.Format("//Database/EndpointConfigurations/{0}", runsAs));

                address = cHelper.GetChildNodeValueFromKey(node, "Address");
                via = cHelper.GetChildNodeValueFromKey(node, "Via");
                #endregion

                #region Build query data path
                // Using the database FIRST path as is because
                // UNC paths are allowed at this point. This way it is possible
                // to address a network share path directly.

                string queryPath = Path.Combine(assemblyPath, queryDataPath);
                // A relative path is resolved against the assembly directory. For example, a base
                // of C:\svc\ and ..\data\q.xml gives C:\data\q.xml. A rooted or UNC path passes
                // through unchanged.
                queryPath = Path.GetFullPath(queryPath);

                if (log.IsDebugEnabled) {
                    log.Debug("Replacing " + queryDataPath + " with " + queryPath + " in ConfigurationManager");
                }

                queryDataPath = queryPath;
                #endregion

            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.Error("An error ocurred during reading of configuration values.", e);
                }

                // Rethrowing with "throw e" resets the stack trace, but the logged exception keeps
                // the original one.
                throw e;
            }
            // Reading the factory instance forces it to be created while the service is being
            // built.
            DataConnectionManager.DataConnectionFactory factory = DataConnectionManager.DataConnectionFactory.Instance;
        }
        #endregion

        #region Properties
        /// <summary>The Address the BRABENO serves</summary>
        public string Address {
            get {
                return address;
            }
        }

        /// <summary>The Via address the BRABENO uses</summary>
        public string Via {
            get {
                return via;
            }
        }

        /// <summary>The EndPointReference Used by the BRABENO</summary>
        public static EndpointReference EndpointReference {
            get {
                return endpointReference;
            }
            set {
                endpointReference = value;
            }
        }

        /// <summary>The full path to the XML querydatabase relative to the assembly BaseDirectory</summary>
        public string QueryDataPath {
            get {
                return queryDataPath;
            }
            set {
                queryDataPath = value;
            }
        }

        /// <summary>Directory where updateFiles/Installer .exe's are located</summary>
        public string UpdateFilesDirectory {
            get {
                return updateFilesDirectory;
            }
        }
        #endregion

        #region Get/Set Config
        /// <summary>Writes the new configuration to the app.exe.config file.</summary>
        /// <param name="configurationFile">The new app.exe.config text</param>
        public static void SetConfigurationFile(string configurationFile) {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

            if (log.IsDebugEnabled) {
                log.Debug("Current configuration file: " + configFile);
            }

            try {
                if (log.IsDebugEnabled) {
                    log.Debug("Creating backup configuration file: " + configFile + ".bak");
                }
                FileInfo f = new FileInfo(configFile);
                // A backup is written first, overwriting any previous .bak, so a failed write can
                // be recovered by hand.
                f.CopyTo(configFile + ".bak", true);

                if (log.IsDebugEnabled) {
                    log.Debug("Overwiting old config...");
                }
                // The file is written in UTF-8, the encoding the configuration is parsed with and
                // the one GetConfigurationFile reads it with. Keep the two in step.
                using (StreamWriter sw = new StreamWriter(configFile, false, 
                    System.Text.Encoding.UTF8)) {
                    sw.Write(configurationFile);

                    sw.Flush();
                    sw.Close();
                }

            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.Error("Throwing exception: ", e);
                }

                throw e;
            }
        }

        /// <summary>Returns the contents of the app.exe.config file</summary>
        /// <returns></returns>
        public static string GetConfigurationFile() {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

            string configurationFile = null;

            try {
               using (StreamReader sr = new StreamReader(configFile, System.Text.Encoding.UTF8)) {
                  configurationFile = sr.ReadToEnd();
                  sr.Close();
               }

               return configurationFile;

            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.Error("Throwing exception: ", e);
                }

                throw e;
            }
        }
        #endregion

        #region Create Endpoint & Configure Service & Read Config
        /// <summary>
        /// The BRABENO is registered to a specific URI  and its Via parameter is used to determine Endpoint.
        /// this method is used for creating such an EndpointReference
        /// </summary>
        /// <returns>the EndpointReference corresponding to the ConfigurationManagers via paramters</returns>
        public EndpointReference CreateEndPointReference()
        {
            // An empty Address makes the Via URI the endpoint address. A null Address takes the
            // else branch, and new Uri throws on it.
            if (address == ""){
                endpointReference = new EndpointReference(new Uri(via));
            }else{
                Uri viaUri = new Uri(via);
                // With a separate Via, messages addressed to Address are received on the transport
                // at Via.
                endpointReference = new EndpointReference(new Uri(address), viaUri);
            }
                if (log.IsInfoEnabled)
            {
                string dump = "Creating EndpointReference with\r\n" +
                              " * Via: " + via + "\r\n" +
                              " * Address: " + address;
                log.Info(dump);
            }
            return endpointReference;
        }

        /// <summary>
        /// Configures a passed DataQuerySoapService by handing it this ConfigurationManager.
        /// This is done when the DataQueryServiceHost is created.
        /// </summary>
        /// <param name="service">The instance of the DataQuerySoapService to Configure.</param>
        public void ConfigureService(DataQuerySoapService service)
        {
            this.service = service;

            this.service.ConfigurationManager = this;
        }

        /// <summary>Reads a config section</summary>
        /// <param name="configSection">Section to be read</param>
        /// <returns>NameValue collection with the configuration values</returns>
        private NameValueCollection GetConfigSection(string configSection) {

            NameValueCollection settings = null;
            
            try {
                settings = (NameValueCollection) System.Configuration.ConfigurationManager.GetSection(configSection);

            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.Error("Throwing Exception: " + e.Message + "\n" + e.StackTrace);
                }

                throw e;
            }

            if (settings == null) {
                string message = "Error reading Config Section: " + configSection;
                if (log.IsErrorEnabled) {
                    log.Error("Throwing Exception: " + message);
                }
                // A missing section returns null rather than throwing, so it is turned into an
                // exception here.
                throw new Exception(message);
            }

            return settings;
        }

        /// <summary>
        /// Reflection method for retrieving private fields from a class instance.
        /// </summary>
        /// <param name="classInstance">The class instance containing the field.</param>
        /// <param name="fieldName">The field name</param>
        /// <returns>The requested field</returns>
        public static object GetField(object classInstance, string fieldName) {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try {
                // Throws NullReferenceException when no non-public instance field with that name
                // exists.
                return classInstance.GetType().GetField(fieldName, flags).GetValue(classInstance);
            } catch (Exception e) {
                throw e;
            }
        }

        #endregion
    }
}
