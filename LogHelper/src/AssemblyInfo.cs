// Every logger is made through BrabenoLog, so this assembly is the one that creates the log4net
// repository, and its attribute is the one log4net reads: LogHelper.dll.log4net beside the
// program configures the logging of that program.
[assembly: log4net.Config.XmlConfigurator(ConfigFileExtension = "log4net", Watch = true)]
