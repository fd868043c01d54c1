using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using LogHelper;
using log4net;

namespace C5XALDataConnection
{
	public class TableHelper
	{
        public const string Splitter =
            @",(?=(?:[^""]*""[^""]*"")*(?![^""]*""))";
        public const string EndpointPlingPair =
            @"(?<=^"").*(?=""$)";
		private FileInfo dataFile;
		private string splitter;
		private string endpointPlingPair;

		private int numOfColumns;
		private DataTable table;
		
		public DataTable Table
		{
			get
			{
				return table;
			}
		}

        private readonly ILog log = BrabenoLog.Instance.Log("C5XALDataConnection");
		
		public TableHelper(string dataFile, string tableName)
			: this(dataFile, tableName, Splitter, EndpointPlingPair)
		{
		}

		public TableHelper(string dataFile, string tableName, string splitter, string endpointPlingPair)
		{
			this.dataFile = new FileInfo(dataFile);
			this.splitter = splitter;
			this.endpointPlingPair = endpointPlingPair;
			table = new DataTable(tableName);
			try
			{
				// FillTable() relies on the table header built by BuildTable()
				BuildTable();
				FillTable();
			}
			catch(Exception e)
			{
				if(log.IsErrorEnabled)
				{
					log.Error(@"Throwing exception", e);
				}
				throw;
			}
		}

		private void FillTable()
		{
			if(log.IsDebugEnabled)
			{
				log.Debug(@"***************Filling DataTable***************");
			}
			
			// Build row
			DataRow row = null;
			string[] values = null;

			#region Regex for handling data delimited with comma inside 
			// Build regex for column data split on "columnSeperator" - handles
			// values (number or string) embedded inside '"' chars
			RegexOptions rgxOption =
				RegexOptions.Singleline;
			Regex rgx = 
				new Regex(splitter, rgxOption);

			// Regex to filter the enclosing '"'
			Regex enclosingQuotesRgx =
				new Regex(endpointPlingPair);
			#endregion
			
			using (StreamReader reader = new StreamReader(dataFile.FullName, Encoding.Default))
			{
				// Fill rows with the values of each line
				while (reader.Peek() >= 0)
				{
					// Create new empty row
					row = table.NewRow();

					// Then read the whole line
					string outputLine = reader.ReadLine();

					// Parse line into single values
					values = rgx.Split(outputLine);
					if (values.Length < numOfColumns)
					{
						// Try to just use comma as separator, if the contents
						// does not contain the comma char itself
						values = outputLine.Split(',');
					}
					if (values.Length < numOfColumns)
					{
						// Detected possible column content error

						// File content could not be processed,
						// possible content error in file??
						for (int index = 0; index < numOfColumns; index++)
						{
							if (index < values.Length)
							{
								string value = values[index];
								if (enclosingQuotesRgx.IsMatch(value))
								{
									value = value.Substring(1, value.Length - 2);
								}
								row[@"Col_" + index] = value.Replace(@"""""", @"""");
							}
							else
							{
								row[@"Col_" + index] = @"0000";
							}
						}
					}
					else
					{
						// File content ok, well at least number of columns are same
						for (int index = 0; index < numOfColumns; index++)
						{
							string value = values[index];
							if (enclosingQuotesRgx.IsMatch(value))
							{
								value = value.Substring(1, value.Length - 2);
							}
							row[@"Col_" + index] = value.Replace(@"""""", @"""");
						}
					}
					table.Rows.Add(row);
				}
				reader.Close();
			}
			if(log.IsDebugEnabled)
			{
				log.Debug(@"***************Filling DataTable done!***************");
			}
		}

		private void BuildTable()
		{
			if(log.IsDebugEnabled)
			{
				log.Debug(@"***************Building DataTable***************");
			}
			// Read number of columns
			string outputLine = null;
			using (StreamReader reader = new StreamReader(dataFile.FullName, Encoding.Default))
			{
				// Read in first line of c5 output data file, contain header information
				outputLine = reader.ReadLine();
				reader.Close();
			}			
			// An empty data file (no data written) gives a table without columns or rows
			if (outputLine == null)
			{
				return;
			}
	
			// Count columns
			RegexOptions rgxOption = 
				RegexOptions.Singleline;
			Regex rgx =
				new Regex(@",(?=(?:[^\""]*\""[^\""]*\"")*(?![^\""]*\""))", rgxOption);
			string[] values = rgx.Split(outputLine);
			numOfColumns = values.Length;

			// Build columns
			BuildColumns(table);
			if(log.IsDebugEnabled)
			{
				log.Debug(@"***************Building DataTable done!***************");
			}
		}
		
		/// <summary>
		/// Build columns table header
		/// </summary>
		private void BuildColumns(DataTable table)
		{
			// Build columns for table header
			DataColumn column = null;
			for (int index = 0; index < numOfColumns; index++)
			{
				column = new DataColumn(@"Col_" + index, typeof(string));
				table.Columns.Add(column);
			}			
		}
	}
}
