/*
 * Config section paths and key names the connection class reads at construction to get its
 * connection string and query-validation regex.
 */
namespace AxaptaODBCDataConnection
{
    struct ConfigSection
    {
        public const string SETTINGS         = "AxaptaODBCDataConnection/Settings";
        public const string QUERYVALIDATION  = "AxaptaODBCDataConnection/QueryValidation";
    }

    struct ConfigKeys
    {
        public const string REGEX            = "SelectRegEx";
        public const string CONNECTION_STRING = "ConnectionString";
    }
}
