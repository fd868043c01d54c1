/*
 * Contract each data connection class implements for the factory: run a select query, with an
 * optional accounting name, returning results as ReturnDataInfo.
 */
using log4net;

namespace DataConnectionManager.IDataConnection
{
    public interface IConnection
    {
        ReturnDataInfo ExecuteSelectQuery(string selectQuery,
                           string serializedDataSetFile);

        ReturnDataInfo ExecuteSelectQuery(string selectQuery,
                           string serializedDataSetFile,
                           string accountingName);
    }
}
