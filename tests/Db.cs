/*
 * Creates the items table the query tests read, then runs a select query through
 * BRABENOServices.Instance.ExecuteSelectQuery the way the service does. EnsureTables is guarded by
 * a lock and a flag, so the table is built once per test process however many tests query at the
 * same time. Query calls EnsureTables first, and Load turns a binary-serialized DataSet file back
 * into a DataSet so tests can assert on it.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using DataConnectionManager.IDataConnection;
using DQSBLL;

/// <summary>
/// The tables the query tests read, made once in the MariaDB that .ci/run starts, and the
/// query call as the SOAP service makes it.
/// </summary>
internal static class Db
{
    /// <summary>
    /// The ready flag is read and written only under this lock, so concurrent first calls build the
    /// table once.
    /// </summary>
    private static readonly object sync = new object();
    private static bool ready;

    private static void EnsureTables()
    {
        lock (sync)
        {
            if (ready)
            {
                return;
            }
            using (OdbcConnection connection = new OdbcConnection(ConfigurationManager.AppSettings["TestDatabase"]))
            {
                connection.Open();
                // The table is dropped first, so each test process starts from the same three rows
                // whatever an earlier run left. The note column is nullable, and row 1 stores a
                // NULL in it.
                foreach (string sql in new[]
                {
                    "DROP TABLE IF EXISTS dqs.items",
                    "CREATE TABLE dqs.items (id INT, name VARCHAR(20), amount DOUBLE, note VARCHAR(20) NULL)",
                    "INSERT INTO dqs.items VALUES (1, 'Pen', 2.5, NULL), (2, 'Ink', 1234.75, 'blue'), (3, 'Pad', 10, 'A4')",
                })
                {
                    new OdbcCommand(sql, connection).ExecuteNonQuery();
                }
            }
            // The flag is set only after all three statements succeed. If one fails, the exception
            // leaves ready false and the next call tries again.
            ready = true;
        }
    }

    public static ReturnDataInfo Query(string connectionName, string query, string accountingName = null)
    {
        EnsureTables();
        SelectQueryMessage message = new SelectQueryMessage
        {
            connectionName = connectionName,
            selectQuery = query,
            fileName = "result.bin",
            accountingName = accountingName,
        };
        // A new GUID per call gives each query its own path under the temp folder.
        string queryDataPath = Path.Combine(Path.GetTempPath(), "dqs-" + Guid.NewGuid().ToString("N"));
        return BRABENOServices.Instance.ExecuteSelectQuery(message, queryDataPath);
    }

    public static DataSet Load(string serializedDataSetFile)
    {
        using (FileStream stream = File.OpenRead(serializedDataSetFile))
        {
            return (DataSet)new BinaryFormatter().Deserialize(stream);
        }
    }
}
