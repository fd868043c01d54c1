/*
 * Defines string constants the service shares: the path of its settings section, the keys read
 * from that section, and three command names that tell restart requests apart. Each group of
 * constants sits in an otherwise empty struct, which serves only to qualify the names.
 */
using System.Runtime.Remoting;
using System.Security.Principal;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection.Emit;
using System.Windows.Forms;


namespace DataQueryService
{
  struct ConfigSection 
  {
    public const string QUERYSERVICESETTINGS = "DataQueryService/Settings";
  }

  struct Key
  {
    public const string QUERYDATAPATH = "QueryDataPath";
    public const string UPDATEFILESDIRECTORY = "UpdateFilesDirectory";
    public const string RUNAS = "RunAs";
  }

  struct COMMANDS
  {
    public const string SIMPLE_RESTART_ONLY = "simpleRestartOnly";
    public const string CONF_UPDATE_RESTART = "configUpdateRestart";
    public const string FILE_UPDATE_RESTART = "fileUpdateRestart";
  }
}
