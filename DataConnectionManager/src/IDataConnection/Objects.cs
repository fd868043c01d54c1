using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Collections.Specialized;
using System.Globalization;
using log4net;
using System.Data.Odbc;

namespace DataConnectionManager.IDataConnection
{
	/// <summary>
	/// This class contains a few helper methods that are frequently used
	/// by most connections implementations
	/// </summary>
	public class ConnectionUtilities
	{

        /// <summary>
        /// Sums rows times columns over all tables, for example 10x3 plus 5x2 gives 40. Each
        /// product is computed in int before it is widened to long.
        /// </summary>
        protected long GetDataSetRowColumnFactor(DataSet dataSet)
        {
            long factor = 0;
            foreach (DataTable table in dataSet.Tables)
            {
                factor = factor + (table.Rows.Count * table.Columns.Count);
            }
            return (factor);
        }
		/// <summary>
		/// This method reads a configuration value from a given section
		/// and with a given key
		/// </summary>
		/// <param name="configSection"></param>
		/// <param name="key"></param>
		/// <param name="log"></param>
		/// <returns></returns>
		protected string ReadConfigValue(string configSection, string key, ILog log)
		{
			NameValueCollection nvc = null;
			string value;
			try
			{
				nvc = (NameValueCollection)
					ConfigurationManager.GetSection(configSection);
				value = nvc[key];
			}
			catch(Exception)
			{
				string err= String.Format("Unable to retrieve configuration value \"{0}\" from section \"{1}\".",key,configSection);
				if(log.IsErrorEnabled)
				{
					log.Error(err);
				}
				throw new ConfigurationErrorsException(err);
			}
			if(value == null)
			{
				string msg = "Error reading Config Section: " 
					+ configSection + " Key: " + key;
				if(log.IsErrorEnabled)
				{
					log.Error("Throwing Exception: " + msg);
				}
				throw new ConfigurationErrorsException(msg);
			}
			return value;
		}
        
		/// <summary>
		/// Returns true when validationStr, used as a case-insensitive multiline regex, matches
		/// anywhere in the query. The pattern is not anchored unless it anchors itself.
		/// </summary>
		protected bool ValidateQuery(string selectQuery, string validationStr, ILog log)
		{
			if (log.IsDebugEnabled) {
				log.Debug ("Validating SelectQuery");
			}
			RegexOptions options = RegexOptions.Multiline | RegexOptions.IgnoreCase;
			if (String.IsNullOrEmpty(validationStr))
				throw new NullReferenceException("validation string");
			// Replaces "quot;" with a double quote, so patterns kept in config can contain double
			// quotes.
			validationStr=validationStr.Replace("quot;","\"");
			Regex rx = new Regex (validationStr, options);
			if (rx.Matches (selectQuery).Count > 0) {
				if (log.IsDebugEnabled) {
					log.Debug ("Query validated successfully!");
				}
				return true;
			}
			if (log.IsDebugEnabled) {
				log.Debug ("Query failed to validate!");
			}
            return false;
		}

		/// <summary>
		/// Common helper method, that goes through an OdbcDataReader 
		/// object and retreives the next object from the dataReader
		/// The function knows about most primitive data.
		/// Probably there is a better way to do this, bt testing shows that this works fine.
		/// </summary>
		/// <param name="datareader"></param>
		/// <param name="i"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		protected string GetObjectFromODBCReader(OdbcDataReader datareader,
			int i, CultureInfo culture)
		{
			// This is needed to avoid getting strings of null value in dataset
			try
			{
				// NULL values and columns that cannot be read both come back as "", so callers
				// cannot tell them apart.
				if ((datareader.IsDBNull(i) == true))
				{
					return "";
				}
			}
			catch (Exception)
			{
				return "";
			}

			string fieldType;
			try
			{
				fieldType = datareader.GetFieldType(i).ToString();
			}
			catch (Exception)
			{
				// An unknown field type falls through to the GetValue default below.
				fieldType = "";
			}
			switch (fieldType)
			{
				case "System.String":
					// Double quotes are removed and trailing padding, as from fixed-width CHAR
					// columns, is trimmed.
					return (datareader.GetString(i).Replace("\"","").TrimEnd());
				case "System.Byte":
					byte byteObject = datareader.GetByte(i);
					return byteObject.ToString(culture);
				case "System.Int16":
					short shortObject = datareader.GetInt16(i);
					return shortObject.ToString(culture);
				case "System.Int32":
					int intObject = datareader.GetInt32(i);
					return intObject.ToString(culture);
				case "System.Int64":
					long longObject = datareader.GetInt64(i);
					return longObject.ToString(culture);
				case "System.DateTime":
					DateTime datetimeObject =
						datareader.GetDateTime(i);
					return datetimeObject.ToString(culture);
				case "System.Double":
					double doubleObject = datareader.GetDouble(i);
					return doubleObject.ToString(culture);
				case "System.Single":
					float singleObject = datareader.GetFloat(i);
					return singleObject.ToString(culture);
				case "System.Decimal":
					decimal decimalObject = datareader.GetDecimal(i);
					return decimalObject.ToString(culture);
				case "System.Boolean":
					bool boolObject = datareader.GetBoolean(i);
					return boolObject.ToString(culture);
				case "System.Byte[]":
					long dataSize = datareader.GetBytes(i, 0, null, 0, 0 );
					// Binary values over 10 bytes are shown only by their size, for example "{250
					// bytes}"; shorter ones list each byte's decimal value with no separator, so
					// {1,23} prints "{123}".
					if( dataSize > 10 )
						return "{" + dataSize + " bytes}";
					byte[] dataBuffer = new byte[dataSize];
					datareader.GetBytes(i, 0, dataBuffer, 0, (int)dataSize );
					string stBinary = "{";
					for (int bindex = 0; bindex < dataSize; bindex++)
						stBinary += dataBuffer[bindex].ToString();
					return stBinary + "}";
				default:
					// just try to get the object, and call its toString method
					Object obj = datareader.GetValue(i);
					if( obj == null )
						return "";
					string objstr = obj.ToString();
					if(string.IsNullOrEmpty(objstr))
						return "";
					return objstr.Trim();		
			}
		}
	}

	/// <summary>
	/// This class is used to hold a select query and its context information
	/// </summary>
	/// <remarks>
	/// selectQuery: Select Query
    /// </remarks>
	/// <remarks>
	/// dataSetFile:  File Path where DataSet is serialized and stored
    /// </remarks>
	/// <remarks>
	/// accountingName: Name used for setting database context(PIID) 
	/// </remarks>
	/// <remarks>
	/// connectionName: Connection Name (INFODB, CDI..) to execute the select query against
    /// </remarks>
	public class SelectQueryMessage
	{
		/// <summary>
		/// Public fields with no validation; each one may be null.
		/// </summary>
		public string connectionName;
		public string selectQuery;
		public string fileName;
		public string accountingName;
	}

	/// <summary>
	/// This class is used to hold information about a Serialized Data Set returned by the
	/// Data Connection
	/// </summary>
	/// <remarks>
	/// serializedDataSetFile: File path to the Serialized DataSet (absolute path)
    /// </remarks>
	/// <remarks>
	/// dataSet:  DataSet populated 
    /// </remarks>
	public class ReturnDataInfo
	{
		public string serializedDataSetFile;
		public DataSet dataSet;
	}
}
