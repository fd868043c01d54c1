/*
 * Runs a validated SQL select through ODBC and writes the result, as a serialized DataSet, to a
 * file whose path the caller gives. The constructor reads the connection string, validation
 * pattern, culture name and timeout once from configuration. Both public ExecuteSelectQuery
 * overloads settle on a connection string and hand off to DoExecuteSelectQuery. That method
 * validates, opens the connection, copies every row into a single string-typed table, serializes
 * it and returns the file path. Every failure is logged and then rethrown to the caller.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Odbc;
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;
using DataConnectionManager.IDataConnection;
using FastDataSetSerialization;
using log4net;
using LogHelper;

namespace ODBCDataConnection
{
    /// <summary>
    /// Configuration section paths that the constructor passes to ReadConfigValue.
    /// </summary>
    internal struct ConfigSection
    {
        public const string SETTINGS = "ODBCDataConnection/Settings";
        public const string QUERYVALIDATION = "ODBCDataConnection/QueryValidation";
    }

    /// <summary>
    /// Key names looked up inside the sections above; the comments show which section each key
    /// belongs to.
    /// </summary>
    internal struct ConfigKeys
    {
        //ODBCDataConnection/QueryValidation
        public const string REGEX = "SelectRegEx";

        //ODBCDataConnection/Settings
        public const string CONNECTION_STRING = "ConnectionString";
        public const string EXECUTION_TIMEOUT = "ExecutionTimeout";
        public const string CULTURESTRING = "CultureString";
     } 

    public class ODBCConnection : ConnectionUtilities, IConnection
    {
        private readonly ILog log = BrabenoLog.Instance.Log("ODBCDataConnection");
        private readonly string _conStr;
        private readonly string _queryValidationStr;
        private readonly string _culturestring;
        /// <summary>
        /// Command timeout in seconds; it stays at 120 unless configuration yields a parseable
        /// integer.
        /// </summary>
        private readonly int    executeTimeoutSeconds = 120;

        /// <summary>
        /// Reads all settings up front, so a missing connection string fails here rather than on
        /// the first query.
        /// </summary>
        public ODBCConnection()
        {
            try
            {
                if (this.log.IsInfoEnabled)
                {
                    this.log.Info("Reading config values.");
                }
                this._conStr              = ReadConfigValue(ConfigSection.SETTINGS        , ConfigKeys.CONNECTION_STRING, log);
                this._queryValidationStr  = ReadConfigValue(ConfigSection.QUERYVALIDATION , ConfigKeys.REGEX            , log);
                this._culturestring       = ReadConfigValue(ConfigSection.SETTINGS        , ConfigKeys.CULTURESTRING    , log);
            }
            catch (ConfigurationErrorsException confex)
            {
                if (log.IsErrorEnabled)
                {
                    this.log.Error("Error reading config value", confex);
                }
                // Only configuration errors from these three reads are logged here; the original
                // exception is rethrown unchanged.
                throw;
            }
            try
            {
                int configuredTimeout;
                // Any failure while reading or parsing the timeout leaves the default, so a value
                // of "abc" or a missing key keeps 120.
                if (int.TryParse(ReadConfigValue(ConfigSection.SETTINGS, ConfigKeys.EXECUTION_TIMEOUT, log), out configuredTimeout))
                {
                    executeTimeoutSeconds = configuredTimeout;
                }
            }
            catch (Exception /*ignore and use default if configuration is missing*/){}
            
            // The connection string is the only required setting; the validation pattern and
            // culture may be null.
            if (this._conStr == null)
            {
                string msg = "Error reading Config Section: " + ConfigSection.SETTINGS;
                if (log.IsErrorEnabled)
                {
                    this.log.Error("Throwing Exception: " + msg);
                }
                throw new ConfigurationErrorsException(msg);
            }
        }

        /// <summary>
        /// Uses the configured connection string without checking it again.
        /// </summary>
        public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile)
        {
            if (log.IsInfoEnabled)
            {
                this.log.Info("Executing DoExecuteSelectQuery(selectQuery, serializedDataSetFile, _conStr)");
            }
            return this.DoExecuteSelectQuery(selectQuery, serializedDataSetFile, this._conStr);
        }

        /// <summary>
        /// An empty or null argument falls back to the configured string; a bare word with neither
        /// ';' nor '=' is taken as a DSN name, so "Sales" becomes "DSN=Sales", while
        /// "DSN=Sales;UID=a" passes through as given.
        /// </summary>
        public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
            {
                if (log.IsInfoEnabled)
                {
                    this.log.Info("Expected connectionstring from client, falling back to configurtion conStr.");
                }
                connectionString = _conStr;
            }
            else if (connectionString.IndexOf(';') == -1 && connectionString.IndexOf('=') == -1)
            {
                connectionString = "DSN=" + connectionString; // not a full connectionstring, build one with client input as dsn name.
            }
            if (log.IsInfoEnabled)
            {
                this.log.Info("Executing DoExecuteSelectQuery(selectQuery, serializedDataSetFile, connectionString)");
            }
            return this.DoExecuteSelectQuery(selectQuery, serializedDataSetFile, connectionString);
        }

        /// <summary>
        /// Hides password values before a connection string is logged; null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string MaskConnectionString(string connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }
            // Case-insensitive, and the key keeps its own spelling: "Driver=x;PWD=abc;UID=u"
            // becomes "Driver=x;PWD=*****;UID=u". The leading \b means a key such as "NOPWD" is
            // left alone.
            return Regex.Replace(connectionString, @"(?i)\b(pwd|password)\s*=\s*[^;]*", "$1=*****");
        }

        /// <summary>
        /// Each step throws on failure, and the outer catch logs the error before rethrowing it, so
        /// the caller sees the original exception.
        /// </summary>
        private ReturnDataInfo DoExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        {
            try
            {
                if (this.log.IsInfoEnabled)
                {
                    this.log.Info("\r\n Executing SelectQuery: \r\n" + selectQuery);
                }
                // Validation runs before any connection is opened, so a rejected query never
                // reaches the database.
                if (!ValidateQuery(selectQuery, this._queryValidationStr, this.log))
                {
                    throw new Exception("Select query could not be validated, check the syntax");
                }

                // The table name and column names set here are what the serialized file carries to
                // its reader.
                DataSet resultSet = new DataSet("queryResult");
                DataTable dt = new DataTable( "Table");
                resultSet.Tables.Add(dt);

                if (this.log.IsInfoEnabled)
                {
                    this.log.Info("Creating and opening ODBC connection with string: " + MaskConnectionString(connectionString));
                }
                using (OdbcConnection connection = new OdbcConnection(connectionString))
                {
                    try
                    {
                        // A failed open is logged with the masked string here and also logged
                        // again by the outer catch.
                        connection.Open();
                    }
                    catch (OdbcException ex)
                    {
                        if (this.log.IsErrorEnabled)
                        {
                            this.log.Error(String.Format("Open failed with connectionstring: \"{0}\". Exception:", MaskConnectionString(connectionString)), ex);
                        }
                        throw;
                    }

                    OdbcCommand command = new OdbcCommand(selectQuery, connection);
                    // Applies the configured or default timeout to this one command.
                    command.CommandTimeout = this.executeTimeoutSeconds;
                    CultureInfo culture;
                    // The culture is handed to GetObjectFromODBCReader for each field value.
                    if(String.IsNullOrEmpty(this._culturestring))
                    {
                        culture = CultureInfo.CurrentCulture;
                        if (this.log.IsInfoEnabled)
                        {
                            this.log.Info("Using default current culture: '" + culture.ToString() + "'.");
                        }
                    }
                    else
                    {
                        // An unknown culture name makes GetCultureInfo throw
                        // CultureNotFoundException, which ends the query through the outer catch.
                        culture = CultureInfo.GetCultureInfo(this._culturestring);
                        if (this.log.IsInfoEnabled)
                        {
                            this.log.Info("Using from config culture: '" + culture.ToString() + "'.");
                        }
                    }
                    if (this.log.IsInfoEnabled)
                    {
                        this.log.Info("ExecuteReader(). Timeout in seconds: " + this.executeTimeoutSeconds);
                    }
                    OdbcDataReader myReader = command.ExecuteReader();
                    if (myReader == null)
                    {
                        throw new Exception("ExecuteReader failed to create OdbcDataReader in " + this.executeTimeoutSeconds + " seconds");
                    }
                    if (this.log.IsInfoEnabled)
                    {
                        this.log.Info("OdbcDataReader ready.");
                    }
                    int rowcount = 0;
                    DataRow tmpRow = null;
                    while (myReader.Read())
                    {
                        // Columns are created only when the first row arrives, so a query with no
                        // rows yields a table with no columns at all.
                        if(rowcount == 0)
                        {
                            for (int j = myReader.FieldCount, i = 0; i < j; i++)
                            {
                                string colName = myReader.GetName(i);
                                // Duplicate names get the lowest free numeric suffix: for three
                                // columns named ID the names become ID, ID1 and ID2.
                                if (dt.Columns.Contains(colName))
                                {
                                    int counter = 1;
                                    while(dt.Columns.Contains(colName + counter.ToString()))
                                        counter++;
                                    colName += counter.ToString();
                                }
                                // Every column is typed as string, whatever the source type is.
                                dt.Columns.Add(new DataColumn(colName, typeof(System.String)));
                            }
                        }
                        rowcount++;
                        // Values are set by position, which matches the column order created
                        // above.
                        tmpRow = resultSet.Tables[0].NewRow();
                        for(int i = 0; i < myReader.FieldCount; i++)
                        {
                            tmpRow[i] = GetObjectFromODBCReader(myReader, i, culture);
                        }
                        resultSet.Tables[0].Rows.Add(tmpRow);
                    }
                    // The table is already filled at this point, so a failure on close is logged
                    // but does not stop serialization.
                    try
                    {
                        myReader.Close();
                    }
                    catch (Exception ex)//Just swallow this exception - since the dataset might be complete
                    {
                        log.Error("Close myReader failed: ", ex);
                    }
                    if (this.log.IsInfoEnabled)
                    {
                        this.log.Info("DataSet with " + rowcount.ToString() + " rows created from OdbcDataReader");
                    }
                }

                // This step runs after the connection has been disposed, so the file is written
                // with no open database connection.
                FastDataSetSerializer fds = new FastDataSetSerializer();
                fds.FastSerializeDataSet(resultSet,  serializedDataSetFile);

                FileInfo fi = new FileInfo(serializedDataSetFile);
                if (fi == null)
                {
                    if (this.log.IsWarnEnabled)
                    {
                        this.log.Warn("No serialized dataset file created. Empty dataset or missing permission to write!");
                    }
                }
                else
                {
                    if (this.log.IsInfoEnabled)
                    {
                        this.log.Info("Serialization done successfully! Serialized DataSet file size: " + (fi.Length / 1024) + "KB");
                    }
                }
                // Only the file path is set on the returned object; the row count is logged and
                // not returned.
                ReturnDataInfo returnInfo = new ReturnDataInfo();
                returnInfo.serializedDataSetFile = serializedDataSetFile;
                if (this.log.IsInfoEnabled)
                {
                    this.log.Info("Executing SelectQuery done!!");
                }
                return returnInfo;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    this.log.Error("An error occurred during query execution: ", ex);
                    // Each nested inner exception is logged separately, from the outermost to the
                    // innermost.
                    for (Exception innerException = ex.InnerException; innerException != null; innerException = innerException.InnerException)
                    {
                        this.log.Error("Inner exception: ", innerException);
                    }
                }
                // The bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }
    }
}
