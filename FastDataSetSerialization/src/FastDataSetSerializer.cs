using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace FastDataSetSerialization
{
    /// <summary>
    /// Writes a DataSet to a file in the binary remoting format, which a BinaryFormatter loads
    /// back into the same tables, columns, rows and values.
    /// </summary>
    public class FastDataSetSerializer
    {
        /// <summary>
        /// Serializes dataSet into file, replacing any file already there.
        /// </summary>
        public void FastSerializeDataSet(DataSet dataSet, string file)
        {
            dataSet.RemotingFormat = SerializationFormat.Binary;
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(stream, dataSet);
            }
        }
    }
}
