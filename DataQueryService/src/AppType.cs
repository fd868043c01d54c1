/*
 * Names the two run modes: console application and Windows service.
 */
namespace DataQueryService
{
  struct AppType
  {
    public const string CONSOLE = "consoleApplikation";
    public const string WINDOWS_SERVICE = "windowsService";
  }
}
