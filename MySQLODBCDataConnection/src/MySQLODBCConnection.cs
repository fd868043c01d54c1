/*
 * Runs a SELECT query against MySQL over ODBC and returns the result either as an in-memory
 * DataSet or as a file written by FastDataSetSerializer, chosen by the result's size. The
 * constructor reads the base connection string, a size threshold, default credentials and a
 * validation pattern from three configuration sections, once per instance, into readonly fields.
 * Each query call builds its own connection string by appending database, user and password, taken
 * from an accounting string or from the defaults. It then checks the query against the pattern,
 * opens a fresh connection, fills a DataSet and measures its cell count to decide how to return
 * it.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Security;
using DataConnectionManager.IDataConnection;
using log4net;
using LogHelper;
using FastDataSetSerialization;
using System.Text.RegularExpressions;


namespace MySQLODBCDataConnection
{
    /// <summary>
    /// Section names passed to ConfigurationManager.GetSection; ReadConfigValue casts each section
    /// to NameValueCollection, so each must be declared with a handler that yields one.
    /// </summary>
    internal struct MySQLConfigSection
    {
        #region CONFIG_SECTIONS

        public const string SETTINGS = "MySQLODBCDataConnection/Settings";

        public const string QUERYVALIDATION = "MySQLODBCDataConnection/QueryValidation";

        public const string DEFAULTUSERSETTINGS = "MySQLODBCDataConnection/DefaultUserSettings";
        #endregion
    }


    internal struct MySQLConfigKeys
    {
        #region CONFIG_KEYS

        public const string DATABASE = "Database";

        public const string UID = "Uid";

        public const string PWD = "Pwd";

        /// <summary>
        /// The pattern stored under this key may write double quotes as "quot;", which
        /// ValidateQuery turns into real quote characters before compiling the regex.
        /// </summary>
        public const string REGEX = "SelectRegEx";

        /// <summary>
        /// Parsed with long.Parse and compared with the total number of cells (rows times columns,
        /// summed over tables) of a query result.
        /// </summary>
        public const string ROWCOLUMN_FACTOR_SIZE_THRESHOLD = "RowColumnFactorSizeThreshold";

        public const string CONNECTION_STRING = "ConnectionString";

        #endregion
    }

    public class MySQLODBCConnection : IConnection
    {
        #region FIELDS
        // Instance of the "Logging Infrastructure"
        private readonly ILog log = BrabenoLog.Instance.Log("MySQLODBCDataConnection");

        /// <summary>
        /// Database, Uid, Pwd and OPTION attributes are appended to this text with no separator in
        /// between, so the configured value needs to end with ';' for them to start new attributes.
        /// </summary>
        private readonly string _conStr;

        /// <summary>
        /// The three defaults are used whenever the caller's accounting string leaves the matching
        /// part empty.
        /// </summary>
        private readonly string _defaultDatabase;

        private readonly string _defaultUid;

        private readonly string _defaultPwd;

        private readonly string _queryValidationStr;

        /// <summary>
        /// Results whose cell count is below this value stay in memory; results at or above it are
        /// written to the caller's file.
        /// </summary>
        private readonly long _rowColumnFactorThreshold;

        #endregion

        #region PRIVATE METHODS
        #region CONSTRUCTOR

        /// <summary>
        /// Reads every setting in order and stops at the first failure; a non-numeric threshold
        /// throws FormatException from long.Parse, which the catch below does not log.
        /// </summary>
        public MySQLODBCConnection()
        {
            try
            {
                if (log.IsInfoEnabled)
                {
                    log.Info("Reading config values.");
                }

                _conStr = ReadConfigValue(MySQLConfigSection.SETTINGS, MySQLConfigKeys.CONNECTION_STRING);
                _rowColumnFactorThreshold = long.Parse(ReadConfigValue(MySQLConfigSection.SETTINGS, MySQLConfigKeys.ROWCOLUMN_FACTOR_SIZE_THRESHOLD));

                _defaultDatabase = ReadConfigValue(MySQLConfigSection.DEFAULTUSERSETTINGS, MySQLConfigKeys.DATABASE);
                _defaultUid = ReadConfigValue(MySQLConfigSection.DEFAULTUSERSETTINGS, MySQLConfigKeys.UID);
                _defaultPwd = ReadConfigValue(MySQLConfigSection.DEFAULTUSERSETTINGS, MySQLConfigKeys.PWD);

                _queryValidationStr = ReadConfigValue(MySQLConfigSection.QUERYVALIDATION, MySQLConfigKeys.REGEX);
            }
            catch (ConfigurationErrorsException e)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("Error reading config value", e);
                }
                throw;
            }
            

            if (null == _conStr)
            {
                var errorMsg = "Error reading Config Section: " + MySQLConfigSection.SETTINGS;

                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + errorMsg);
                }

                throw new ConfigurationErrorsException(errorMsg);
            }
        }
        #endregion
        #endregion
        #region PUBLIC METHODS

        /// <summary>
        /// Passes empty database, user and password, so DoExecuteSelectQuery falls back to all
        /// three config defaults.
        /// </summary>
        public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile)
        {
            return DoExecuteSelectQuery(selectQuery,
                serializedDataSetFile, "", "", "");
        }

        /// <summary>
        /// Splits the accounting string at the first ':' and the first '@'. Example:
        /// "bob:secret@sales" gives colon 3 and at-sign 10, so user "bob", password Substring(4,
        /// 10-3-1=6) = "secret", database "sales". "bob@sales" keeps the default password, "bob:pw"
        /// keeps the default database, and null or "" keeps all defaults. Because only first
        /// occurrences count, a password holding '@' is cut at that character.
        /// </summary>
        public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string accountingName)
        {
            var databaseName = "";
            var userName = "";
            var password = "";

            //No accountingstring, use the defaults (from config)
            accountingName = accountingName ?? "";

            var startPosColon = accountingName.IndexOf(':');
            var startPosAmper = accountingName.IndexOf('@');

            if (startPosColon == -1)
            {

                if (startPosAmper == -1)
                {
                    //Accountingstring is only databasename
                    databaseName = accountingName;
                }
                else
                {
                    //Accountingstring has username@databasename
                    userName = accountingName.Substring(0, startPosAmper);
                    databaseName = accountingName.Substring(startPosAmper + 1);
                }
            }
            else if (startPosAmper == -1)
            {
                //Accountingstring is username:password
                userName = accountingName.Substring(0, startPosColon);
                password = accountingName.Substring(startPosColon + 1);
            }
            else
            {
                //Accountingstring is username:password@databasename
                //If colon is after amper, error
                if (startPosColon > startPosAmper)
                {

                    if (log.IsErrorEnabled)
                    {
                        log.Error("Wrong formatted access string in MySQLODBCConnection");
                    }

                    throw new FormatException("Wrong format of credentials-string.");

                }

                userName = accountingName.Substring(0, startPosColon);

                password = accountingName.Substring(startPosColon + 1,
                    startPosAmper - startPosColon - 1);

                databaseName = accountingName.Substring(startPosAmper + 1);
                
            }

            return DoExecuteSelectQuery(selectQuery,
                serializedDataSetFile, databaseName, userName, password);
        }
        #endregion

        #region INTERNAL METHODS

        /// <summary>
        /// Validation runs before any connection is opened, so a rejected query never reaches the
        /// server; the connection is created per call and closed in the finally block whether the
        /// query succeeds or fails.
        /// </summary>
        private ReturnDataInfo DoExecuteSelectQuery(string selectQuery, String serializedDataSetFile,
            string databaseName, string userName, string password)
        {
            OdbcConnection conn = null;

            try
            {
                if (log.IsInfoEnabled)
                {
                    log.Info("\r\n Executing SelectQuery: \r\n" + selectQuery);
                }
                
                if (!ValidateQuery(ref selectQuery))
                {
                    throw new SecurityException("Select query could not be validated, check the syntax");
                }

                if (log.IsInfoEnabled)
                {
                    log.Info("Editing Connectionstring from: " + _conStr);
                }

                ReturnDataInfo returnData;

                var hidePassword = false;
                var editedConStr = _conStr;

                // An empty part selects the config default. Every value passes through QuoteValue
                // so that a ';' or '=' inside it cannot add or change attributes.
                if (databaseName == "")
                {
                    //USE DEFAULT (from config)
                    editedConStr = editedConStr + "Database=" + QuoteValue(_defaultDatabase) + "; ";
                }
                else
                {
                    //Use given
                    editedConStr = editedConStr + "Database=" + QuoteValue(databaseName) + "; ";
                }

                if (userName == "")
                {
                    //USE DEFAULT (from config)
                    editedConStr = editedConStr + "Uid=" + QuoteValue(_defaultUid) + "; ";
                }
                else
                {
                    //Use given
                    editedConStr = editedConStr + "Uid=" + QuoteValue(userName) + "; ";
                }

                if (password == "")
                {
                    //USE THE DEFAULT FROM CONFIG
                    editedConStr = editedConStr + "Pwd=" + QuoteValue(_defaultPwd) + "; ";
                }
                else
                {
                    editedConStr = editedConStr + "Pwd=" + QuoteValue(password) + "; ";
                    // Marks which password text the log mask below must search for, since the
                    // string holds either the caller's password or the default one.
                    hidePassword = true;
                }
                
                editedConStr += "OPTION=3;";

                if (log.IsInfoEnabled)
                {
                    // The mask works by replacing the exact "Pwd=...; " text appended above, built
                    // with the same QuoteValue call, so both must stay in step or the password is
                    // logged in clear.
                    log.Info("Connectionstring edited to: " +

                        editedConStr.Replace("Pwd=" + QuoteValue(hidePassword ? password : _defaultPwd) + "; ", "Pwd=**********; "));
                }

                if (log.IsInfoEnabled)
                {
                    log.Info("Creating and opening ODBC connection.");
                }

                conn = new OdbcConnection(editedConStr);
                conn.Open();

                // Fill adds one DataTable per result set the command returns.
                var da = new OdbcDataAdapter(new OdbcCommand(selectQuery, conn));

                var dataSet = new DataSet("queryResult");

                if (log.IsInfoEnabled)
                {
                    log.Info("Filling DataSet.");
                }

                da.Fill(dataSet);

                // Example: one table of 1000 rows by 12 columns gives 12000, which is then
                // compared with the threshold.
                long rowColumnFactor = GetDataSetRowColumnFactor(dataSet);
                log.Info("DataSet row-column factor: " + rowColumnFactor);
                log.Info("Specified DataSet row-column factor threshold: " + _rowColumnFactorThreshold);

                // The comparison is strict, so a factor equal to the threshold is serialized. Only
                // one of dataSet or serializedDataSetFile is set on the returned object.
                if (rowColumnFactor < _rowColumnFactorThreshold)
                {
                
                    log.Info("DataSet row-column factor is less than the specified row-column factor threshold, returning DataSet!");
                    returnData = new ReturnDataInfo();
                    returnData.dataSet = dataSet;
                }
                else
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info("DataSet row-column factor is greater than the specified row-column factor threshold. Converting in-memory DataSet to serialized DataSet");
                    }

                    
                    var dsSerializer = new FastDataSetSerializer();
                    // The caller must supply a writable path; the file is only written on this
                    // branch.
                    dsSerializer.FastSerializeDataSet(dataSet, serializedDataSetFile);

                    if (log.IsInfoEnabled)
                    {
                        log.Info("Conversion done successfully");
                    }

                    if (log.IsInfoEnabled)
                    {
                        // Integer division by 1024, so files under one kilobyte are reported as
                        // 0KB.
                        log.Info("Serialized DataSet file size: " + (new FileInfo(serializedDataSetFile).Length / 1024) + "KB");
                    }

                    returnData = new ReturnDataInfo();
                    returnData.serializedDataSetFile = serializedDataSetFile;

                }

                if (log.IsInfoEnabled)
                {
                    log.Info("Executing SelectQuery done!!");
                }

                return returnData;
            }
            catch (Exception e)
            {
                // Logs and rethrows with throw; so callers see the original exception and stack
                // trace, including validation failures from ValidateQuery.
                if (log.IsErrorEnabled)
                {
                    log.Error("An error occurred during query execution", e);
                }
                if (log.IsErrorEnabled)
                {
                    log.Error("Machinename is: " + Environment.MachineName);
                }
                throw;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Encloses a connection string value in braces when it holds
        /// characters that would otherwise end or alter the attribute
        /// </summary>
        private static string QuoteValue(string value)
        {
            // Values without ';', '{', '}' or '=' are returned as they are, and so are null and
            // empty ones. Otherwise the value is wrapped in braces and each '}' is doubled: "a;b"
            // becomes "{a;b}", and "x}y=" becomes "{x}}y=}".
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ';', '{', '}', '=' }) == -1)
            {
                return value;
            }

            return "{" + value.Replace("}", "}}") + "}";
        }

        /// <summary>
        /// Sums rows times columns over every table; an empty DataSet or tables without rows give
        /// 0.
        /// </summary>
        private static long GetDataSetRowColumnFactor(DataSet dataSet)
        {
            long size = 0;

            foreach (DataTable dataTable in dataSet.Tables)
            {
                size += dataTable.Rows.Count * dataTable.Columns.Count;
            }

            return size;
        }

        /// <summary>
        /// Either returns true or throws, never false; the ref argument is not changed. The regex
        /// is compiled anew on each call, case-insensitive and with ^ and $ matching at line
        /// breaks. A single match anywhere in the query is enough, so the pattern itself must
        /// anchor whatever it requires.
        /// </summary>
        private bool ValidateQuery(ref string selectQuery)
        {
            if (log.IsInfoEnabled)
            {
                log.Info("Validating SelectQuery");
            }

            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline;

            if (string.IsNullOrEmpty(_queryValidationStr))
            {
                throw new NullReferenceException("validation string");
            }

            Regex re = new Regex(_queryValidationStr.Replace("quot;", "\""), options);

            if (re.Matches(selectQuery).Count > 0)
            {
                if (log.IsInfoEnabled)
                {
                    log.Info("Query validated successfully!");
                }

                return true;
            }

            // No match means rejection; this exception is caught, logged and rethrown by
            // DoExecuteSelectQuery.
            throw new InvalidDataException("Illegal statements in query");
        
        }

        /// <summary>
        /// Reads the value from the app.config file
        /// with the specified section and key
        /// </summary>
        /// <param name="configSection">The section of the app.config</param>
        /// <param name="key">The key to look for</param>
        /// <returns>The value associated with the key</returns>
        private string ReadConfigValue(string configSection, string key)
        {
            // A missing section makes GetSection return null, so the indexer throws. That error,
            // or a failed cast, is replaced by a ConfigurationErrorsException naming the key and
            // section, and the original exception is not kept. A missing key yields null and is
            // also rejected. An empty value is returned as it is.
            string returnValue;

            try
            {
                returnValue = ((NameValueCollection)ConfigurationManager.GetSection(configSection))[key];
            }
            catch (Exception)
            {
                string errorMsg =
                    string.Format(
                        "Unable to retrieve configuration value \"{0}\" from section \"{1}\".",
                        key, configSection);
                
                if (log.IsErrorEnabled)
                {
                    log.Error(errorMsg);
                }

                throw new ConfigurationErrorsException(errorMsg);
            }

            if (null == returnValue)
            {
                var errorMsg = "Error reading Config Section: " + configSection + " Key: " + key;

                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + errorMsg);
                }

                throw new ConfigurationErrorsException(errorMsg);
            }

            return returnValue;
        }

        #endregion
    }

}
