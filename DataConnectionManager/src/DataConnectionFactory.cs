/*
 * Creates data connection objects named in the application config file. The first use of Instance
 * builds the single factory, whose constructor loads every assembly listed in the
 * registered-connections section and caches it under its config key. GetConnection then reads the
 * CurrentImplementation value from the named connection's Implementation section. It splits that
 * value into a class name and an assembly key, and creates the class from the cached assembly as
 * an IConnection. Each failure is logged before an exception leaves the factory, while
 * Utils.OpenComplexSubKey stands apart, opening a registry key by a backslash-separated path.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;

using DataConnectionManager.IDataConnection;
using LogHelper;

using log4net;

namespace DataConnectionManager
{
    internal struct ConfigSecKeyName
    {
        /// <summary>
        /// Key inside a connection's Implementation section whose value takes the form
        /// Full.Class.Name, AssemblyKey.
        /// </summary>
        public const string CURRENT_IMPLEMENTATION = "CurrentImplementation";
    }

    internal struct ConfigSectionName
    {
        public const string DATACON_SETTINGS = "DataConnections/Settings";
        public const string REGISTERED_DATACONS = "DataConnections/RegisteredDataConnections";
        /// <summary>
        /// Appended to a connection name, so a connection named X is configured in the section
        /// X/Implementation.
        /// </summary>
        public const string IMPLEMENTATION = "/Implementation";
    }

    public class Utils
    {
        /// <summary>
        /// Walks complexKeyStr one backslash-separated segment at a time, opening each as a subkey
        /// of the one before; empty segments are skipped, so A\\B and A\B\ reach the same keys as
        /// A\B. Returns null if baseKey is null or any segment is missing, and returns baseKey
        /// itself when the path is null or holds only empty segments; any other key returned is
        /// newly opened and the caller must close it.
        /// </summary>
        public static Microsoft.Win32.RegistryKey OpenComplexSubKey(Microsoft.Win32.RegistryKey baseKey,
                    string complexKeyStr, bool writable)
        {
            int start = 0;
            int end = 0;
            string subKeyStr = complexKeyStr;
            Microsoft.Win32.RegistryKey workKey = baseKey;

            if (baseKey == null)
            {
                return (null);
            }

            if (complexKeyStr == null)
            {
                return (workKey);
            }

            do
            {
                // Trace for A\B: the first pass finds the backslash at 1, opens A and moves start
                // to 2; the second pass finds none, opens B under A and closes A.
                end = complexKeyStr.IndexOf("\\", start);
                if (end != -1)
                {
                    subKeyStr = complexKeyStr.Substring(start, end - start);
                    start = end + 1;
                }
                else
                {
                    subKeyStr = complexKeyStr.Substring(start);
                }

                if (!subKeyStr.Equals(string.Empty))
                {
                    Microsoft.Win32.RegistryKey parentKey = workKey;
                    workKey = workKey.OpenSubKey(subKeyStr, writable);
                    // Intermediate keys are closed; baseKey stays open for the caller.
                    if (parentKey != baseKey)
                    {
                        parentKey.Close();
                    }
                }
            }
            while ((end != -1) && (workKey != null));

            return (workKey);
        } // OpenComplexSubKey
    }

    public class DataConnectionFactory
    {
        /// <summary>
        /// Loaded assemblies keyed by the names used in the registered-connections section; filled
        /// once by the constructor and afterwards only read by GetConnection.
        /// </summary>
        private Hashtable connectionAssemblies;

        private static readonly ILog log =
            BrabenoLog.Instance.Log("DataConnectionManager");

        private static DataConnectionFactory instance = null;

        private DataConnectionFactory()
        {
            try
            {
                connectionAssemblies = LoadConnectionAssemblies();
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + ex.Message, ex);
                }
                throw ex;
            }
        }

        public static DataConnectionFactory Instance
        {
            get
            {
                // Creation happens inside the lock, so concurrent first calls build just one
                // factory; because instance is set only after the constructor returns, a failed
                // load leaves it null and the next access tries again.
                lock(typeof(DataConnectionFactory))
                {
                    if (instance == null)
                    {
                        instance = new DataConnectionFactory();
                    }
                    return (instance);
                }
            }
        }
        /// <summary>
        /// Builds the assembly folder from the application base directory with the optional
        /// AssemblyPath setting appended directly, adding no separator, then loads each registered
        /// assembly from that folder. One assembly that fails to load aborts the whole load.
        /// </summary>
        private static Hashtable LoadConnectionAssemblies()
        {
            string basePath = null;
            try
            {
                basePath = System.AppDomain.CurrentDomain.BaseDirectory;
                // The as cast means a missing or differently typed settings section just leaves
                // basePath as the base directory.
                NameValueCollection nvc =
                    ConfigurationManager.GetSection(ConfigSectionName.DATACON_SETTINGS) as NameValueCollection;
                if (nvc != null)
                {
                    basePath += nvc["AssemblyPath"];
                }
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + ex.Message + "\n" + ex.StackTrace);
                }
                throw ex;
            }

            if (basePath == null)
            {
                string msg = "Error reading config section: "
                    + ConfigSectionName.DATACON_SETTINGS;
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(
                    "Error reading config section: "
                    + ConfigSectionName.DATACON_SETTINGS);
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("AssemblyPath read from config: " + basePath);
            }

            NameValueCollection assemblyNames = null;
            try
            {
                // Unlike the settings section this one is required and cast directly, so a section
                // of another type raises an exception here.
                assemblyNames = (NameValueCollection)
                    ConfigurationManager.GetSection(ConfigSectionName.REGISTERED_DATACONS);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + ex.Message + "\n" + ex.StackTrace);
                }
                throw ex;
            }

            if (assemblyNames == null)
            {
                string msg = "Error reading config section: "
                    + ConfigSectionName.REGISTERED_DATACONS;
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(msg);
            }

            Hashtable assemblies = new Hashtable();
            if (log.IsInfoEnabled)
            {
                log.Info("Loading Connection Assemblies");
            }
            // Enumerating the collection yields its keys, and each value is a file name relative
            // to basePath; key Odbc with value Odbc.dll and AssemblyPath lib gives the base
            // directory followed by lib/Odbc.dll.
            foreach (string assemblyName in assemblyNames)
            {
                String assemblyPath = basePath + "/" + assemblyNames[assemblyName];

                if (log.IsInfoEnabled)
                {
                    log.Info("Loading assembly: " + assemblyPath);
                }
                try
                {
                    Assembly assembly = null;
                    if (log.IsInfoEnabled)
                    {
                        log.Info("Loading Connection Assembly: " + assemblyName);
                    }
                    assembly = Assembly.LoadFrom(assemblyPath);
                    // The key, not the file name, is what a CurrentImplementation value must name
                    // to reach this assembly.
                    assemblies.Add(assemblyName, assembly);
                }
                catch (Exception ex)
                {
                    string msg = "DataConnection Assembly " + assemblyName + " Not found";
                    msg += " Check the registered DataConnection Assemblies in config file!";
                    if (log.IsErrorEnabled)
                    {
                        log.Error("Throwing Exception: " + msg);
                    }
                    throw ex;
                }
            }
            return (assemblies);
        }
        /// <summary>
        /// Builds a new connection object on every call; only the assemblies are cached.
        /// </summary>
        public IConnection GetConnection(string dataConnectionName)
        {
            NameValueCollection implNVC = null;
            try
            {
                implNVC = (NameValueCollection)
                    ConfigurationManager.GetSection(dataConnectionName + ConfigSectionName.IMPLEMENTATION);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + ex.Message);
                }
                throw;
            }

            if (implNVC == null)
            {
                string msg = "Error reading config section: /Implementation section not found for "
                    + dataConnectionName;
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(msg);
            }

            // Splits at the first comma only, so Foo.OdbcConnection, Odbc yields class
            // Foo.OdbcConnection and assembly key Odbc, while a value with no comma gives a single
            // part and is rejected below.
            string[] reqImplementation = implNVC[ConfigSecKeyName.CURRENT_IMPLEMENTATION].Split(new[] { ',' }, 2);
            if (reqImplementation.Length != 2)
            {
                string msg = "Configuration section \"Implementation\" for data connection is invalid.\n";
                msg += "Must consist of class full name and assembly name separated by a comma";
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(msg);
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("Implementation for requested Data Connection: " + dataConnectionName
                    + " = " + implNVC[ConfigSecKeyName.CURRENT_IMPLEMENTATION]);
            }

            string className = reqImplementation[0].Trim();
            string assemblyName = reqImplementation[1].Trim();

            // Looks up the assembly loaded at startup; a key absent from the
            // registered-connections section fails here, since assemblies are never loaded on
            // demand.
            Assembly assembly = (Assembly)connectionAssemblies[assemblyName];
            if (assembly == null)
            {
                string msg = "Assembly: " + assemblyName + " Could not be loaded from cache";
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(msg);
            }

            IConnection Connection = null;
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Creating Data Connection instance: " + className + " from "
                        + assembly.FullName);
                }
                // Assembly.CreateInstance returns null when the class is not found, handled below;
                // a class that exists but does not implement IConnection fails the cast and is
                // logged and rethrown.
                Connection = (IConnection)assembly.CreateInstance(className);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Error Creating instance: " + className
                        + "from connection: " + assembly.FullName, ex);
                }
                throw;
            }

            if (Connection == null)
            {
                string msg = "Error while creating instance: " + className;
                msg += " from assembly: " + assemblyName;
                msg += "\nCould not create specified instance, check spelling in config file";
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new Exception(msg);
            }

            return (Connection);
        }
    }
}
