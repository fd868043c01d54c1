/*
 * Exercises each kind of data connection by its configured name, with a query and sometimes an
 * accounting string. The checks cover where the result lands: in memory as dataSet for small
 * results, or written to serializedDataSetFile and read back for larger ones. They also cover how
 * values are rendered as text, which MySQL account and database an accounting string selects, and
 * the exact exceptions raised for refused queries or scripts, unknown names and unregistered
 * assemblies.
 */
using System;
using System.Data;
using System.IO;
using DataConnectionManager.IDataConnection;
using Xunit;

public class ODBCDataConnectionTests
{
    [Fact]
    public void SelectIsSerializedWithNullsAndNumbersInTheConfiguredCulture()
    {
        ReturnDataInfo info = Db.Query("ODBCDataConnection", "SELECT id, name, amount, note FROM items ORDER BY id");

        // This select is expected on file rather than in memory, so dataSet is null and the table
        // is loaded back from serializedDataSetFile.
        Assert.Null(info.dataSet);
        DataTable table = Db.Load(info.serializedDataSetFile).Tables["Table"];
        Assert.Equal(3, table.Rows.Count);
        // Every value comes back as a string. The null note becomes "", and 2.5 is written with a
        // comma as decimal separator, the culture the test name calls configured.
        Assert.Equal(new object[] { "1", "Pen", "2,5", "" }, table.Rows[0].ItemArray);
        Assert.Equal("1234,75", table.Rows[1]["amount"]);
    }

    [Fact]
    public void RefusedQueryNeverOpensAConnection()
    {
        // The DELETE is refused with the validation message rather than an ODBC error, so the
        // unknown DSN is never reached.
        Exception ex = Assert.Throws<Exception>(() => Db.Query("ODBCDataConnection", "DELETE FROM items", "NoSuchDsn"));
        Assert.Equal("Select query could not be validated, check the syntax", ex.Message);
    }
}

public class AxaptaODBCDataConnectionTests
{
    [Fact]
    public void BareDsnNameSelectsThroughThatDsn()
    {
        ReturnDataInfo info = Db.Query("AxaptaODBCDataConnection", "SELECT name, note FROM items ORDER BY id", "DQSTest");

        DataTable table = Db.Load(info.serializedDataSetFile).Tables["Table"];
        Assert.Equal(new object[] { "Pen", "" }, table.Rows[0].ItemArray);
        Assert.Equal(3, table.Rows.Count);
    }

    [Fact]
    public void RefusedQueryIsReported()
    {
        Exception ex = Assert.Throws<Exception>(() => Db.Query("AxaptaODBCDataConnection", "UPDATE items SET id = 0"));
        Assert.Equal("Select query could not be validated, check the syntax", ex.Message);
    }
}

public class MySQLODBCDataConnectionTests
{
    /// <summary>
    /// The accounting string reads user:password@database, each part optional. No user gives the
    /// dqs account, no database gives dqs, and a bare word counts as a database. For example,
    /// "clerk@dqs_other" gives clerk with dqs_other. CURRENT_USER() reports user@host, hence the
    /// @%.
    /// </summary>
    [Theory]
    [InlineData("reader:reader_pw@dqs_other", "reader@%", "dqs_other")]
    [InlineData("clerk@dqs_other", "clerk@%", "dqs_other")]
    [InlineData("dqs_other", "dqs@%", "dqs_other")]
    [InlineData("reader:reader_pw", "reader@%", "dqs")]
    [InlineData(null, "dqs@%", "dqs")]
    public void AccountingStringChoosesTheCredentials(string accountingName, string user, string database)
    {
        ReturnDataInfo info = Db.Query("MySQLODBCDataConnection", "SELECT CURRENT_USER() AS u, DATABASE() AS d", accountingName);

        // A one-row result stays in memory, so no file name is returned.
        Assert.Null(info.serializedDataSetFile);
        DataRow row = info.dataSet.Tables[0].Rows[0];
        Assert.Equal(user, row["u"]);
        Assert.Equal(database, row["d"]);
    }

    [Fact]
    public void DatabaseOnlyStringAfterCredentialsUsesTheDefaultUser()
    {
        IConnection connection = DataConnectionManager.DataConnectionFactory.Instance.GetConnection("MySQLODBCDataConnection");
        string file = Path.GetTempFileName();
        // The first call on the same connection object uses other credentials. The next one checks
        // that a database-only string goes back to the default user instead of keeping reader.
        connection.ExecuteSelectQuery("SELECT CURRENT_USER() AS u", file, "reader:reader_pw@dqs");

        DataRow row = connection.ExecuteSelectQuery("SELECT CURRENT_USER() AS u, DATABASE() AS d", file, "dqs_other").dataSet.Tables[0].Rows[0];
        Assert.Equal(new object[] { "dqs@%", "dqs_other" }, row.ItemArray);
    }

    [Fact]
    public void ResultOverTheThresholdIsSerialized()
    {
        // All rows of items pass the size that sends a result to file, unlike the one-row queries
        // above.
        ReturnDataInfo info = Db.Query("MySQLODBCDataConnection", "SELECT * FROM items ORDER BY id", "dqs");

        Assert.Null(info.dataSet);
        Assert.Equal("Ink", Db.Load(info.serializedDataSetFile).Tables[0].Rows[1]["name"]);
    }

    [Fact]
    public void BadAccountingStringAndRefusedQueryRaise()
    {
        // "a@b:c" puts the password part after the database, which fails with FormatException. A
        // DROP is refused with InvalidDataException, not the plain Exception the ODBC connections
        // throw.
        Assert.Throws<FormatException>(() => Db.Query("MySQLODBCDataConnection", "SELECT 1", "a@b:c"));
        Assert.Throws<InvalidDataException>(() => Db.Query("MySQLODBCDataConnection", "DROP TABLE items", "dqs"));
    }
}

public class NavODBCDataConnectionTests
{
    [Fact]
    public void SmallResultStaysInMemoryWithTheConfiguredCulture()
    {
        ReturnDataInfo info = Db.Query("NavisionODBCDataConnection", "SELECT id, amount FROM items WHERE id = 2");

        Assert.Equal(new object[] { "2", "1234,75" }, info.dataSet.Tables[0].Rows[0].ItemArray);
    }

    [Fact]
    public void ResultOverTheThresholdIsSerialized()
    {
        // The same query over all rows goes to file here too, with DQSTest passed as accounting
        // string.
        ReturnDataInfo info = Db.Query("NavisionODBCDataConnection", "SELECT * FROM items ORDER BY id", "DQSTest");

        Assert.Null(info.dataSet);
        Assert.Equal(3, Db.Load(info.serializedDataSetFile).Tables[0].Rows.Count);
    }
}

public class C5XALDataConnectionTests
{
    [Fact]
    public void SmallOutputComesBackAsADataSet()
    {
        // Each PRINT gives one row of the Record table, with one column per printed value. The
        // comma inside the quoted "Pen, blue" stays within its value.
        ReturnDataInfo info = Db.Query("C5XALDataConnection", "WRITE \"ignored.txt\"\r\nPRINT \"Pen, blue\", 2\r\nPRINT \"Ink\", 3");

        DataTable table = info.dataSet.Tables["Record"];
        Assert.Equal(new object[] { "Pen, blue", "2" }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Ink", "3" }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void OutputOverTheThresholdIsSerialized()
    {
        // The loop prints 200 lines, enough to send the output to file. The last row holds the
        // final loop value, 200.
        ReturnDataInfo info = Db.Query("C5XALDataConnection", "WRITE \"x.txt\"\r\nFOR i = 1 TO 200\r\nPRINT \"Line\", i\r\nEND", "DEMO2");

        Assert.Null(info.dataSet);
        DataTable table = Db.Load(info.serializedDataSetFile).Tables["Record"];
        Assert.Equal(200, table.Rows.Count);
        Assert.Equal(new object[] { "Line", "200" }, table.Rows[199].ItemArray);
    }

    [Fact]
    public void ForbiddenStatementOrMissingWriteIsRefused()
    {
        // XDEL is among the statements refused in a script. A script with no WRITE is refused too;
        // only the start of that message is checked.
        Exception forbidden = Assert.Throws<Exception>(() => Db.Query("C5XALDataConnection", "WRITE \"x.txt\"\r\nXDEL \"data.txt\""));
        Assert.Equal("Illegal statements in XAL-script", forbidden.Message);
        Exception noWrite = Assert.Throws<Exception>(() => Db.Query("C5XALDataConnection", "PRINT \"Pen\""));
        Assert.StartsWith("Illegal script, no WRITE statement found", noWrite.Message);
    }
}

public class DataConnectionFactoryTests
{
    [Fact]
    public void UnknownNameAndUnregisteredAssemblyAreReported()
    {
        // An unknown name fails while reading its configuration section. A configured name whose
        // assembly is not registered fails when it is loaded from the cache.
        Exception unknown = Assert.Throws<Exception>(() => Db.Query("NoSuchConnection", "SELECT 1"));
        Assert.Equal("Error reading config section: /Implementation section not found for NoSuchConnection", unknown.Message);
        Exception unregistered = Assert.Throws<Exception>(() => Db.Query("UnregisteredDataConnection", "SELECT 1"));
        Assert.Equal("Assembly: UnregisteredDataConnection Could not be loaded from cache", unregistered.Message);
    }
}
