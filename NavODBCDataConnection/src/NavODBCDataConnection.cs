/*
 * Runs a select query over ODBC and returns the result either as an in-memory DataSet or as a file
 * written by FastDataSetSerializer. The constructor reads the connection string, an optional
 * culture, a validation regex and a size threshold from configuration once, through
 * ReadConfigValue. Both ExecuteSelectQuery overloads call DoExecuteSelectQuery. It checks the
 * query with ValidateQuery, opens the connection and copies the rows into one table of string
 * columns, formatted with the chosen culture. It then compares GetDataSetRowColumnFactor against
 * the threshold to pick the return form. Connection strings go through MaskConnectionString before
 * they are logged.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.IO;
using System.Timers;
using System.Data;
using System.Data.Odbc;
using System.Threading;
using System.Globalization;
using System.Collections.Specialized;

using log4net;

using DataConnectionManager;
using IDataConnection = DataConnectionManager.IDataConnection;

using LogHelper;

using FastDataSetSerialization;

namespace NavODBCDataConnection
{
    /// <summary>
    /// One instance holds the configuration read at construction, and every query call opens and
    /// closes its own ODBC connection.
    /// </summary>
    public class NavODBCConnection : IDataConnection.IConnection
    {
        /// <summary>
        /// Reference to logger instance
        /// </summary>
        private readonly ILog log = BrabenoLog.Instance.Log("NavODBCDataConnection");

        /// <summary>
        /// Default ODBC connection string, used whenever a caller passes no connection string of
        /// its own.
        /// </summary>
        private readonly string _conStr;
        /// <summary>
        /// Regex pattern the query must match at least once, read from the QueryValidation section.
        /// </summary>
        private readonly string _queryValidationStr;
        /// <summary>
        /// Rows times columns at or above which the result is written to a file instead of being
        /// returned in memory.
        /// </summary>
        private readonly Int64 _rowColumnFactorThreshold;

        /// <summary>
        /// optional  string to reproduce float/int/datetime etc culture to client. 
        /// Can have values "en-US", "de-DE" etc.
        /// </summary>
        private readonly string _culturestring;

        /// <summary>
        /// We will sleep for this time of milliseconds, if there was no available connection to connect to.
        /// </summary>
        const int _conectionOpenWaitTime = 1000;



        /// <summary>
        /// Constructor.
        /// </summary>
        public NavODBCConnection()
        {
            try
            {
                // Every value read below is non-null afterwards, because ReadConfigValue throws a
                // ConfigurationErrorsException for a missing section or key instead of returning
                // null.
                if (log.IsInfoEnabled)
                    log.Info("Reading config values.");
                _conStr = ReadConfigValue(NavConfigSection.SETTINGS, NavConfigKeys.CONNECTION_STRING);
                _culturestring = ReadConfigValue(NavConfigSection.SETTINGS, NavConfigKeys.CULTURESTRING);
                _queryValidationStr = ReadConfigValue(NavConfigSection.QUERYVALIDATION, NavConfigKeys.REGEX);
                // Int64.Parse throws a FormatException on a non-numeric threshold, and the catch
                // below does not handle it, so it leaves the constructor unlogged.
                _rowColumnFactorThreshold = Int64.Parse(ReadConfigValue(NavConfigSection.SETTINGS, NavConfigKeys.ROWCOLUMN_FACTOR_SIZE_THRESHOLD));
            }
            catch (ConfigurationErrorsException ex)
            {
                if (log.IsErrorEnabled)
                    log.Error("Error reading config value", ex);
                // The configuration error is rethrown after logging, so no instance is created
                // with partial settings.
                throw;
            }

            if (_conStr == null)
            {
                string exString = "Error reading Config Section: " + NavConfigSection.SETTINGS;
                if (log.IsErrorEnabled)
                    log.Error("Throwing Exception: " + exString);
                throw new ConfigurationErrorsException(exString);
            }
        }

        /// <summary>
        /// Executes the given select query.
        /// </summary>
        /// <param name="selectQuery"></param>
        /// <returns></returns>
        public IDataConnection.ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile)
        {
            if (log.IsInfoEnabled)
                log.Info("Executing DoExecuteSelectQuery.");
            // Uses the configured connection string, so this overload always hits the DSN or
            // driver set in the Settings section.
            return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, _conStr);
        }

        /// <summary>
        /// Executes the given select query using the given connection.
        /// </summary>
        /// <param name="selectQuery"></param>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public IDataConnection.ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        {
            // An empty or null argument falls back to the configured string, so callers may pass
            // "" to mean the default.
            if (string.IsNullOrEmpty(connectionString))
            {
                if (log.IsInfoEnabled)
                    log.Info("Expected connectionstring from client, falling back to configurtion conStr.");
                connectionString = _conStr;
            }
            else if (connectionString.IndexOf(';') == -1 && connectionString.IndexOf('=') == -1)
            {
                //Client sent us a DataMiningConfiguration.xml authentication DNS alias
                connectionString = "DSN=" + connectionString; 
            }
            
            if (log.IsInfoEnabled)
                log.Info("Executing select query.");
            return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, connectionString);
        }

        /// <summary>
        /// The reader, command and connection are declared outside the try so the finally block can
        /// release whichever of them was created before a failure.
        /// </summary>
        private IDataConnection.ReturnDataInfo DoExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        {
            OdbcConnection myConnection = null;
            OdbcCommand myCommand = null;
            OdbcDataReader myReader = null;

            try
            {
                if (log.IsInfoEnabled)
                    log.Info("\r\n Executing SelectQuery: \r\n" + selectQuery);

                //validate query
                if (!ValidateQuery(ref selectQuery))
                    throw new Exception("Select query could not be validated, check the syntax");

                //create connection
                if (log.IsInfoEnabled)
                    log.Info("Creating and opening ODBC connection with string: " + MaskConnectionString(connectionString));

                myConnection = new OdbcConnection(connectionString);

                log.Info(string.Format("State is: {0}, Timeout in seconds: {1}", myConnection.State, myConnection.ConnectionTimeout.ToString()));

                try
                {
                    // An open failure is logged with the masked string and the ODBC error count,
                    // then rethrown to the outer catch, which logs it again with its inner
                    // exceptions.
                    myConnection.Open();
                }
                catch (OdbcException ex)
                {
                    if (log.IsErrorEnabled)
                        log.Error(string.Format("Exception: \"{0}\" Connectionstring: \"{1}\" Source: \"{2}\" ErrorCount: {3}", ex.Message, MaskConnectionString(connectionString), ex.Source, ex.Errors.Count)); ;
                    throw;
                }

                myCommand = new OdbcCommand(selectQuery, myConnection);
                // Gives the query up to 120 seconds before the driver aborts it.
                myCommand.CommandTimeout = 120;

                //create dataset objects
                DataSet ds = new DataSet("queryResult");
                // The single table is created empty, and its columns are added only once the first
                // row arrives, because the reader supplies the field names.
                DataTable newTable = new DataTable("Table");
                ds.Tables.Add(newTable);

                //execute query and get data
                if (log.IsInfoEnabled)
                    log.Info("Filling DataSet. Con state is " + myConnection.State.ToString() + " cmd.CommandTimeout is " + myCommand.CommandTimeout.ToString());

                myReader = myCommand.ExecuteReader();


                //iterate over result rows
                string value = null;
                bool isnull = false;
                Type fieldType = null;
                bool resolved = false;
                bool supported = false;
                int fc = 0;
                int resultrowcount = 0;
                DataRow dr = null;

                //get localized culture
                CultureInfo ci;
                // Without a configured culture, numbers are formatted with the culture of the
                // running process. For example, 1234.5 becomes "1234.5" under en-US and "1234,5"
                // under de-DE. An unknown culture name makes GetCultureInfo throw, which the outer
                // catch logs and rethrows.
                if (string.IsNullOrEmpty(_culturestring))
                {
                    ci = CultureInfo.CurrentCulture;
                    if (log.IsInfoEnabled)
                        log.Info("Using default current culture: '" + ci.ToString() + "'.");
                }
                else
                {
                    ci = CultureInfo.GetCultureInfo(_culturestring);
                    if (log.IsInfoEnabled)
                        log.Info("Using from config culture: '" + ci.ToString() + "'.");
                }

                
                //foreach result row
                while (myReader.Read())
                {
                    // Columns are built from the first row only, and every column is typed string.
                    // A query that returns no rows therefore yields a table with no columns and a
                    // row-column factor of 0.
                    if (resultrowcount == 0)
                    {
                        int count = myReader.FieldCount;
                        //create table
                        for (int i = 0; i < count; i++)
                        {
                            string fieldname = myReader.GetName(i);
                            newTable.Columns.Add(new DataColumn(fieldname, typeof(string)));
                        }
                    }
                    resultrowcount++;

                    //create row
                    dr = ds.Tables[0].NewRow();


                    /***************/
                    /* foreach row */
                    /***************/
                    for (fc = 1; fc <= myReader.FieldCount; fc++)
                    {
                        value = "";
                        isnull = false;
                        try
                        {
                            // A reader error while checking for null is treated as null. Either
                            // way the cell is skipped and keeps the DBNull default of the new row.
                            isnull = myReader.IsDBNull(fc - 1);
                        }
                        catch (Exception)
                        {
                            isnull = true;
                        }
                        if (isnull)
                            continue;


                        resolved = true;
                        try
                        {
                            // If the field type cannot be read, the cell is skipped and stays
                            // DBNull rather than failing the whole query.
                            fieldType = myReader.GetFieldType(fc - 1);
                        }
                        catch (Exception)
                        {
                            resolved = false;
                        }
                        if (!resolved)
                            continue;

                        supported = false;
                        // The type checks compare full type names, and each is a separate if. At
                        // most one can match, because the names all differ.
                        if (fieldType.ToString() == "System.String")
                        {
                            supported = true;
                            // Double quotes are removed anywhere in the text and only trailing
                            // whitespace is trimmed. For example, `A"B  ` becomes `AB`, while
                            // leading spaces are kept.
                            value = myReader.GetString(fc - 1).Replace("\"", "").TrimEnd();//we have to remove trailing whitespace(CHAR field mostly)
                        }

                        if (fieldType.ToString() == "System.Int16")
                        {
                            supported = true;
                            value = myReader.GetInt16(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Int32")
                        {
                            supported = true;
                            value = myReader.GetInt32(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Int64")
                        {
                            supported = true;
                            value = myReader.GetInt64(fc - 1).ToString(ci);
                        }

                        if (fieldType.ToString() == "System.DateTime")
                        {
                            supported = true;
                            // DateTime.ToString with a culture uses that culture's general date
                            // and time pattern, so clients must parse dates with the same culture.
                            value = myReader.GetDate(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Double")
                        {
                            supported = true;
                            value = myReader.GetDouble(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Single")
                        {
                            supported = true;
                            value = myReader.GetFloat(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Decimal")
                        {
                            supported = true;
                            value = myReader.GetDecimal(fc - 1).ToString(ci);
                        }
                        if (fieldType.ToString() == "System.Boolean")
                        {
                            supported = true;
                            // Boolean formatting ignores the culture and always gives "True" or
                            // "False".
                            value = myReader.GetBoolean(fc - 1).ToString(ci);
                        }

                        if (supported)
                        {
                        dr[fc - 1] = value;
                        }
                        else
                        {
                            // A column of any other type, such as a GUID or binary field, gets its
                            // type name as text (for example "System.Guid") instead of its value.
                            dr[fc - 1] = fieldType.ToString();
                        }
                    }
                    /***************/
                    
                    //add row
                    ds.Tables[0].Rows.Add(dr);
                    /***************/
                }

                //Data reading loop done. Do we use in-memory dataset or serialized one?

                long dataSetRowColumnFactor = GetDataSetRowColumnFactor(ds);

                if (log.IsInfoEnabled)
                    log.Info("DataSet row-column factor: " + dataSetRowColumnFactor);

                if (log.IsInfoEnabled)
                    log.Info("Specified DataSet row-column factor threshold: " + _rowColumnFactorThreshold);

                IDataConnection.ReturnDataInfo retInfo;
                // With 1000 rows of 12 columns the factor is 12000. Against a threshold of 10000
                // the result is serialized to the file, and against 20000 it is returned in
                // memory. A threshold of 0 or below sends even an empty result to the file.
                if (dataSetRowColumnFactor < _rowColumnFactorThreshold)
                {
                    //Use in-memory dataset
                    if (log.IsInfoEnabled)
                        log.Info("DataSet row-column factor is less than the specified row-column factor threshold, returning DataSet!");
                    retInfo = new IDataConnection.ReturnDataInfo();
                    retInfo.dataSet = ds;
                }
                else
                {
                    //Convert in-memory dataset to serialized dataset
                    if (log.IsInfoEnabled)
                        log.Info("DataSet row-column factor is greater than the specified row-column factor threshold. Converting in-memory DataSet to serialized DataSet");

                    // serializedDataSetFile is the caller's path. It is used only in this branch,
                    // so it may be unused when the result is small.
                    new FastDataSetSerializer().FastSerializeDataSet(ds, serializedDataSetFile);

                    if (log.IsInfoEnabled)
                        log.Info("Conversion done successfully");

                    if (log.IsInfoEnabled)
                        log.Info("Serialized DataSet file size: " + (new FileInfo(serializedDataSetFile).Length) / 1024 + "KB");

                    retInfo = new IDataConnection.ReturnDataInfo();
                    // Only one of the two return fields is set here, and callers must check which
                    // one is filled.
                    retInfo.serializedDataSetFile = serializedDataSetFile;
                }

                if (log.IsInfoEnabled)
                    log.Info("Executing SelectQuery done!!");
                return retInfo;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("An error occurred during query execution: ", ex);
                    Exception current = ex;

                    // Logs each nested inner exception separately so that the whole chain appears
                    // in the log before the original exception is rethrown.
                    while (current.InnerException != null)
                    {
                        current = current.InnerException;
                        log.Error(current.ToString());
                    }
                }

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Resources are released in reverse order of creation: reader, then command, then
                // connection. Each step has its own try, so a failure in one still lets the later
                // ones run and does not replace the exception already in flight.
                if (myReader != null)
                {
                    try
                    {
                        myReader.Dispose();
                        log.Info("Successfull myReader dispose");
                    }
                    catch (Exception ex)
                    {
                        log.Error("myReader dispose error", ex);
                    }
                }
                if (myCommand != null)
                {
                    try
                    {
                        myCommand.Dispose();
                        log.Info("Successfull command dispose");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Command dispose error", ex);
                    }
                }
                if (myConnection != null)
                {
                    try
                    {
                        // Close and Dispose are wrapped separately, so a failing Close is logged
                        // and Dispose is still attempted.
                        myConnection.Close();
                        if (log.IsInfoEnabled)
                            log.Info("Successfull con close");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Con Close error", ex);
                    }
                    try
                    {
                        myConnection.Dispose();
                        if (log.IsInfoEnabled)
                            log.Info("Successfull con dispose");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Con dispose error", ex);
                    }

                }
                //sanity
                myCommand = null;
                // These assignments and the pool release below run after every call, whether it
                // succeeded or threw, and after the connection has been closed and disposed.
                myConnection = null;
                myReader = null;
                //free pool
                System.Data.Odbc.OdbcConnection.ReleaseObjectPool();
                //force GC to try and retire WR
                GC.Collect();
            }
        }

        /// <summary>
        /// Hides password values of a connection string before it is logged.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static string MaskConnectionString(string connectionString)
        {
            // A null or empty string is returned as is, because there is nothing to mask.
            if (string.IsNullOrEmpty(connectionString))
                return connectionString;
            // Matching is case-insensitive, and $1 keeps the key as written. For example,
            // "DSN=x;pwd = s3;UID=u" becomes "DSN=x;pwd=*****;UID=u", and the spaces around '='
            // are dropped.
            return Regex.Replace(connectionString, @"(PWD|Password)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }
        
        /// <summary>
        /// Sums rows times columns over all tables. Here there is always one table, so the result
        /// is simply that table's rows multiplied by its columns.
        /// </summary>
        private static long GetDataSetRowColumnFactor(DataSet dataSet)
        {
            long rowColumnFactor = 0;

            foreach (DataTable dataTable in dataSet.Tables)
            {
                rowColumnFactor = rowColumnFactor + (dataTable.Rows.Count * dataTable.Columns.Count);
            }

            return rowColumnFactor;
        }

        /// <summary>
        /// Validates the sql syntax.
        /// </summary>
        /// <param name="selectQuery"></param>
        /// <returns></returns>
        private bool ValidateQuery(ref string selectQuery)
        {
            if (log.IsInfoEnabled)
                log.Info("Validating SelectQuery");

            //Regex for checking select querys
            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline;

            // A missing pattern fails the query with an exception, so an empty validation string
            // never lets a query through.
            if (string.IsNullOrEmpty(_queryValidationStr))
                throw new NullReferenceException("validation string");

            // Each "quot;" in the configured pattern is turned into a double-quote character
            // before the pattern is compiled with case-insensitive, multiline matching.
            Regex regex = new Regex(_queryValidationStr.Replace("quot;", "\""), options);

            // The query passes if the pattern matches anywhere in it. The pattern itself must use
            // anchors if it is to constrain the whole text.
            if (regex.Matches(selectQuery).Count > 0)
            {
                if (log.IsInfoEnabled)
                    log.Info("Query validated successfully!");
                return true;
            }
            else
            {
                throw new InvalidDataException("Illegal statements in query");
            }
        }

        /// <summary>
        /// Internal Read function for config values
        /// </summary>
        /// <param name="configSection"></param>
        /// <param name="key"></param>
        private string ReadConfigValue(string configSection, string key)
        {
            string val = null;
            try
            {
                // If the section is absent, GetSection returns null and indexing it throws. A
                // section of some other type fails the cast. Both cases become a
                // ConfigurationErrorsException that names the section and the key.
                val = ((NameValueCollection)ConfigurationManager.GetSection(configSection))[key];
            }
            catch (Exception)
            {
                string configKeyMissingMssg = String.Format("Unable to retrieve configuration value \"{0}\" from section \"{1}\"."
                    , key, configSection);
                if (log.IsErrorEnabled)
                    log.Error(configKeyMissingMssg);
                throw new ConfigurationErrorsException(configKeyMissingMssg);
            }

            // A present section without the key yields null, which is also turned into a
            // ConfigurationErrorsException, so callers never receive null.
            if (val == null)
            {
                string configKeyMissingMssg = "Error reading Config Section: " + configSection + " Key: " + key;
                if (log.IsErrorEnabled)
                    log.Error("Throwing Exception: " + configKeyMissingMssg);
                throw new ConfigurationErrorsException(configKeyMissingMssg);
            }

            return val;
        }

    }

    /// <summary>
    /// Key names looked up inside the configuration sections below; only some of them are read by
    /// the connection class.
    /// </summary>
    internal struct NavConfigKeys
    {
        public const string REGEX = "SelectRegEx";
        public const string ACCOUNTING_NAME = "NavAccountingName";
        public const string C5EXE_TIMEOUT = "NavExecutionTimeout";
        public const string ROWCOLUMN_FACTOR_SIZE_THRESHOLD = "RowColumnFactorSizeThreshold";
        public const string CONNECTION_STRING = "ConnectionString";
        public const string CULTURESTRING = "CultureString";
    }

    /// <summary>
    /// Configuration section paths passed to ConfigurationManager.GetSection, each expected to hold
    /// name-value pairs.
    /// </summary>
    internal struct NavConfigSection
    {
        public const string SETTINGS = "NavisionODBCDataConnection/Settings";
        public const string QUERYVALIDATION = "NavisionODBCDataConnection/QueryValidation";
        public const string USERSETTINGS = "NavisionODBCDataConnection/C5UserSettings";
    }
}
