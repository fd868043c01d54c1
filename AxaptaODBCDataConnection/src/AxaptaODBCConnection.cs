using log4net;
using System;
using System.Data;
using System.Configuration;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using DataConnectionManager.IDataConnection;
using FastDataSetSerialization;
using LogHelper;
using System.IO;
using System.Globalization;

namespace AxaptaODBCDataConnection
{
	/// <summary>
	/// This class implements the interface IConnection found in the DataConnectionManager.dll
	/// </summary>
	public class AxaptaODBCConnection : ConnectionUtilities, IConnection
	{
		#region WorkingVariablesAndConstructor
		// Uses the Log4Net system for logging. This line gets an instance of the logging
		readonly ILog log = BrabenoLog.Instance.Log("AxaptaODBCDataConnection");  

        /// <summary>
        /// Variable to keep the configured connectionstring value in
        /// </summary>
        private readonly string _conStr;

        /// <summary>
        /// Will hold the regex that validates the query
        /// </summary>
        private readonly string _queryValidationStr;
        
		/// <summary>
		/// Constructor for the class
		/// </summary>
		public AxaptaODBCConnection()
		{ 
			try
			{
				if (log.IsInfoEnabled)
				{
					log.Info("Reading config values.");
				}
				
				_conStr = ReadConfigValue(ConfigSection.SETTINGS, ConfigKeys.CONNECTION_STRING, log);
                _queryValidationStr = ReadConfigValue(ConfigSection.QUERYVALIDATION, ConfigKeys.REGEX, log);
				
			}
			catch (ConfigurationErrorsException confEx)
			{ 
				if (log.IsErrorEnabled)
				{
					log.Error("Error reading config value", confEx); 
				}
				// Rethrown after logging so the host sees construction failed rather than getting
				// an object with no connection string.
				throw;
			}

            // The two reads above can return null without throwing; only a missing connection
            // string stops construction, so a null validation regex is passed on to ValidateQuery
            // as is.
            if (_conStr == null)
            {
                var msg = string.Format("Error reading Config Section: {0}", ConfigSection.SETTINGS);
                if (log.IsErrorEnabled)
                {
                    log.Error("Throwing Exception: " + msg);
                }
                throw new ConfigurationErrorsException(msg);
            }
		}
		#endregion

		#region CoreMethods 
		/// <summary>
		/// Method to execute the query and return the data
		/// </summary>
		/// <param name = "selectQuery">Select query to be executed</param>
		/// <param name = "serializedDataSetFile">Filename and path of where to save the returned data</param>
		/// <returns>The returned data is saved as a serialized Dataset in the specified file</returns>
		public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile)
        {
			if(log.IsInfoEnabled){
				log.Info("Executing DoExecuteSelectQuery(selectQuery, serializedDataSetFile, _conStr)");
			}
			return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, _conStr);
		}
		
		
		/// <summary>
		/// Method to execute the query and return the data
		/// </summary>
		/// <param name = "selectQuery">Select query to be executed</param>
		/// <param name = "serializedDataSetFile">Filename and path of where to save the returned data</param>
		/// <param name = "connectionString">Connection string to be used</param>
		/// <returns>The returned data is saved as a serialized Dataset in the specified file</returns>
		public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        { 
			// Null or empty falls back to the configured string, so a caller cannot force an empty
			// connection.
			if(string.IsNullOrEmpty(connectionString)){
				if(log.IsInfoEnabled){
					log.Info("Expected connectionstring from client, falling back to configurtion conStr.");
				}
				connectionString = _conStr;
            }
            else if (connectionString.IndexOf(';') == -1 && connectionString.IndexOf('=') == -1)
            {
                connectionString = "DSN=" + connectionString;
            }
			if(log.IsInfoEnabled){
				log.Info("Executing DoExecuteSelectQuery(selectQuery, serializedDataSetFile, connectionString)");
            }
            return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, connectionString);
        }

        #region helper methods

        private ReturnDataInfo DoExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string connectionString)
        {
            OdbcConnection selectConnection = null;
            OdbcDataReader selectReader = null;
            try
            {
                if (log.IsInfoEnabled)
                {
                    log.Info("\r\n Executing SelectQuery: \r\n" + selectQuery);
                }

                // Validation runs before any connection is opened, so a rejected query never
                // reaches the database.
                if (!ValidateQuery(selectQuery, _queryValidationStr, log))
                {
                    throw new Exception("Select query could not be validated, check the syntax");
                }

                if (log.IsInfoEnabled)
                {
                    // The connection string is masked before logging so a password in it does not
                    // reach the log.
                    log.Info("Creating and opening ODBC connection with string: " + MaskConnectionString(connectionString));
                }
                selectConnection = new OdbcConnection(connectionString);
                try
                {
                    selectConnection.Open();
                }
                catch (OdbcException e)
                {
                    if (log.IsInfoEnabled)
                    {
                        log.Info(string.Format("Exception: {0} Connectionstring: \"{1}\" ", e.Message, MaskConnectionString(connectionString)));
                    }
                    // Rethrown after logging so the outer catch logs it again and the finally
                    // block closes the connection.
                    throw;
                }
                var selectCommand = new OdbcCommand(selectQuery, selectConnection);

                var rawSelectData = new DataSet("queryResult");
                var rawSelectTable = new DataTable("Table");
                rawSelectData.Tables.Add(rawSelectTable);
                
                if (log.IsDebugEnabled)
                {
                    log.Debug("System.Globalization.CultureInfo.InvariantCulture.DisplayName: " + CultureInfo.InvariantCulture.DisplayName);
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("System.Globalization.CultureInfo.CurrentCulture.DisplayName: " + CultureInfo.CurrentCulture.DisplayName);
                }
                
                selectReader = selectCommand.ExecuteReader();

                var index = 0;
                DataRow tempRow = null;

                while (selectReader.Read())
                {
                    // Columns are built from the first row only, so a query with no rows yields a
                    // table with no columns at all.
                    if (index == 0)
                    {
                        // Create the Columns
                        var count = selectReader.FieldCount;
                        for (var i = 0; i < count; i++)
                        {
                            var columnName = selectReader.GetName(i);
                            // Create the fields. 
                            rawSelectTable.Columns.Add(new DataColumn(columnName, typeof(string)));
                        }
                    }
                    index++;

                    // Fill the values
                    tempRow = rawSelectData.Tables[0].NewRow();
                    for (var i = 0; i < selectReader.FieldCount; i++)
                    {
                        // Values are converted with the current culture, so numbers and dates come
                        // out formatted for this machine's locale; the culture names are logged at
                        // debug level above for that reason.
                        tempRow[i] = GetObjectFromODBCReader(selectReader, i, CultureInfo.CurrentCulture);
                    }
                    rawSelectData.Tables[0].Rows.Add(tempRow);
                }

                try
                {
                    // Closing the reader can throw; it is ignored here because all the data has
                    // already been read into the DataSet.
                    selectReader.Close();
                }
                catch (Exception)
                {
                    // Swallow the exceptions. No need to handle this, since this is the last step
                    // And no need to panic just because we can't close the reader.
                }

                // Serialize the DataSet
                new FastDataSetSerializer().FastSerializeDataSet(rawSelectData, serializedDataSetFile);
                // The serializer may leave no file, as the warning below notes for an empty result
                // or no write access, so existence is checked instead of assumed.
                var file = new FileInfo(serializedDataSetFile);
                if (!file.Exists)
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn("No serialized dataset file created. Empty dataset or missing permission to write!");
                    }
                }
                else if (log.IsInfoEnabled)
                {
                    // Size is shown in whole kilobytes; a 1500-byte file is logged as 1KB.
                    log.Info("Serialization done successfully! Serialized DataSet file size: " + (file.Length / 1024L) + "KB");
                }

                var returnInfo = new ReturnDataInfo {serializedDataSetFile = serializedDataSetFile};

                if (log.IsInfoEnabled)
                {
                    log.Info("Executing SelectQuery done!!");
                }
                return returnInfo;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("An error occurred during query execution", ex);
                }
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the connection is closed even when
                // validation, execution or serialization throws.
                if (selectConnection != null)
                {
                    selectConnection.Close();
                }
            }
        }

        private static string MaskConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }
            // Replaces the value of PWD or Password up to the next ';', in any case;
            // "UID=a;pwd=x;DSN=b" becomes "UID=a;pwd=*****;DSN=b".
            return Regex.Replace(connectionString, @"\b(PWD|Password)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }

        #endregion

        #endregion
	}
}
