using System.Data;

using FastDataSetSerialization;

namespace C5XALDataConnection
{
	/// <summary>
	/// Turns a C5 output text file into a serialized DataSet file, for outputs too big to
	/// hand back in memory.
	/// </summary>
	public class TextDataFileToSerializedDataSetHelper
	{
		/// <summary>
		/// Parses textFile with TableHelper, splitting columns on splitter and stripping the
		/// enclosing quotes that endpointPlingPair matches, and serializes the result into serializedFile.
		/// </summary>
		public void Convert(string textFile, string serializedFile, string splitter, string endpointPlingPair)
		{
			DataSet dataSet = new DataSet(C5XALConnection.DATASETNAME);
			dataSet.Tables.Add(new TableHelper(textFile, C5XALConnection.TABLENAME, splitter, endpointPlingPair).Table);
			new FastDataSetSerializer().FastSerializeDataSet(dataSet, serializedFile);
		}
	}
}
