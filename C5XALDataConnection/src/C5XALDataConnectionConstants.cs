using System.Linq;

namespace C5XALDataConnection
{
    /// <summary>
    /// A list of keys that can be used to access values from the AppSettings
    /// in the Data connection configuration file.
    /// </summary>
    internal struct C5ConfigKeys
    {
        /// <summary>
        /// Key for shutdown handling after the script has run, the counterpart of
        /// FORCE_PRESHUTDOWN.
        /// </summary>
        public const string POSTSCRIPT_SHUTDOWN = "PostScriptShutdown";

        /// <summary>
        /// C5 install directory.
        /// </summary>
        public const string INSTALLDIR = "InstallDir";

        /// <summary>
        /// The C5 executable program.
        /// </summary>
        public const string EXECUTABLE = "Executable";

        /// <summary>
        /// If true then unconditionally preshutdown all
        /// applications that crystal 5 is known to depend on.
        /// </summary>
        public const string FORCE_PRESHUTDOWN = "ForceC5PreQueryShutdown";

        /// <summary>
        /// Folder where C5's xal scripts are stored.
        /// </summary>
        public const string XAL_SCRIPTDIR = "XALScriptDir";

        /// <summary>
        /// If true then make sure to delete the temporary script
        /// created for this request.
        /// </summary>
        public const string DELETESCRIPTS = "DeleteTmpXALScrips";

        /// <summary>
        /// If true then the tmp output file created for the script output is deleted.
        /// </summary>
        public const string DELETEOUTPUTFILE = "DeleteTmpOutputDataFile";

        /// <summary>
        /// Regular expression used to validate the Query.
        /// </summary>
        public const string REGEX = "RegEx";

        public const string ACCOUNTING_NAME = "C5AccountingName";

        public const string RUN_AS_USER = "RunAsUser";

        /// <summary>
        /// Key for the limit on how long the C5 executable may run.
        /// </summary>
        public const string C5EXE_TIMEOUT = "C5ExecutionTimeout";

        /// <summary>
        /// Key for the data file size limit. The unit and how the limit is compared are set by the
        /// code that reads it.
        /// </summary>
        public const string DATA_FILE_Size_THRESHOLD = "C5DataFileSizeThreshold";

        public const string C5_IS_MULTIPLE_USERS_LICENSE = "C5IsMultipleUserLicense";

        /// <summary>
        /// Key for the fallback install folder, kept apart from INSTALLDIR.
        /// </summary>
        public const string DEFAULT_C5_INSTALLDIR = "DefaultC5InstallDir";

        /// <summary>
        /// Key that turns network drive mapping on or off; the share to map is read from
        /// MAP_NETWORKSHARE.
        /// </summary>
        public const string MAP_NETWORKDRIVE = "MapNetworkDrive";

        public const string MAP_NETWORKSHARE = "NetworkShare";
    }

    /// <summary>
    /// A list of the names of sections in the configuration file.
    /// </summary>
    internal struct C5ConfigSection
    {
        /// <summary>
        /// General settings for the Data Connection.
        /// </summary>
        public const string SETTINGS = "C5XALDataConnection/Settings";

        /// <summary>
        /// Settings needed for Query validation.
        /// </summary>
        public const string QUERYVALIDATION = "C5XALDataConnection/QueryValidation";

        /// <summary>
        /// Section path for per-user settings; kept apart from SETTINGS so a key is only found when
        /// looked up under the matching section name.
        /// </summary>
        public const string USERSETTINGS = "C5XALDataConnection/C5UserSettings";

    }

}
