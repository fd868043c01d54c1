/*
 * String values for the application type and maintenance command that BRABENOServices passes to
 * the ApplicationMaintainer helper as its -A and -C switches.
 */
namespace DQSBLL
{
    internal struct AppType
    {
        internal const string CONSOLE = "consoleApplikation";
        internal const string WINDOWS_SERVICE = "windowsService";
    }

    internal struct COMMANDS
    {        
        internal const string SIMPLE_RESTART_ONLY = "simpleRestartOnly";
        internal const string CONF_UPDATE_RESTART = "configUpdateRestart";
        internal const string FILE_UPDATE_RESTART = "fileUpdateRestart";        
    }
}
