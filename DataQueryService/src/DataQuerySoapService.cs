/*
 * Exposes each BRABENOServices operation as a WSE 3 SOAP method and hands it the setting it needs:
 * the query data folder, the update files folder or the service's own name. Every call goes to the
 * shared BRABENOServices instance, so this class keeps no state besides the ConfigurationManager.
 * That property must be assigned before any operation that reads a path from it, or that call
 * throws NullReferenceException.
 */
using System.Collections.Generic;

using Microsoft.Web.Services3.Messaging;

using DataConnectionManager.IDataConnection;
using DQSBLL;

namespace DataQueryService
{
    /// <summary>
    /// The SOAP service of the DataQueryService: each operation of BRABENOServices, with the
    /// service's own settings where an operation takes them, under the username policy of
    /// wse3policyCache.config.
    /// </summary>
    public class DataQuerySoapService : SoapService
    {
        /// <summary>
        /// The name of the policy-cache policy that the constructor applies to every incoming
        /// message.
        /// </summary>
        private const string POLICY = "DataQueryServicePolicy";
        /// <summary>
        /// Passed where BRABENOServices acts on the installed service itself: UpdateService,
        /// SetConfigurationFile, SetPolicyCacheFile and RestartService.
        /// </summary>
        private const string SERVICENAME = "DataQueryService";

        public DataQuerySoapService()
        {
            SetPolicy(POLICY);
        }

        /// <summary>
        /// Handed in by ConfigurationManager.ConfigureService.
        /// </summary>
        public ConfigurationManager ConfigurationManager { get; set; }

        /// <summary>
        /// Read on each call rather than cached, so every operation reaches whatever
        /// BRABENOServices.Instance returns at that moment.
        /// </summary>
        private static BRABENOServices Services
        {
            get { return BRABENOServices.Instance; }
        }

        /// <summary>
        /// The string in SoapMethod is the SOAP action a request is dispatched on, so clients
        /// depend on it rather than on the C# method name.
        /// </summary>
        [SoapMethod("ExecuteSelectQuery")]
        public ReturnDataInfo ExecuteSelectQuery(SelectQueryMessage selectQueryMessage)
        {
            return Services.ExecuteSelectQuery(selectQueryMessage, ConfigurationManager.QueryDataPath);
        }

        /// <summary>
        /// GetFilesList, GetFileSize, DownloadChunk and CheckFileHash all receive the same
        /// QueryDataPath, so the names a client gets from the list come back with that same folder
        /// setting.
        /// </summary>
        [SoapMethod("GetFilesList")]
        public List<string> GetFilesList()
        {
            return Services.GetFilesList(ConfigurationManager.QueryDataPath);
        }

        [SoapMethod("GetFileSize")]
        public long GetFileSize(string fileName)
        {
            return Services.GetFileSize(fileName, ConfigurationManager.QueryDataPath);
        }

        [SoapMethod("DownloadChunk")]
        public byte[] DownloadChunk(FileInfoObject fileInfoObject)
        {
            return Services.DownloadChunk(fileInfoObject, ConfigurationManager.QueryDataPath);
        }

        [SoapMethod("CheckFileHash")]
        public string CheckFileHash(string fileName)
        {
            return Services.CheckFileHash(fileName, ConfigurationManager.QueryDataPath);
        }

        /// <summary>
        /// Unlike UploadUpdates, no folder setting is passed; only the FileObject goes to
        /// BRABENOServices.
        /// </summary>
        [SoapMethod("UploadFile")]
        public string UploadFile(FileObject fileObject)
        {
            return Services.UploadFile(fileObject);
        }

        [SoapMethod("UploadUpdates")]
        public string UploadUpdates(FileObject fileObject)
        {
            return Services.UploadUpdates(fileObject, ConfigurationManager.UpdateFilesDirectory);
        }

        /// <summary>
        /// Receives the same UpdateFilesDirectory that UploadUpdates and ClearUpdateFilesDirectory
        /// are given, plus the service name.
        /// </summary>
        [SoapMethod("UpdateService")]
        public void UpdateService()
        {
            Services.UpdateService(SERVICENAME, ConfigurationManager.UpdateFilesDirectory);
        }

        [SoapMethod("ClearUpdateFilesDirectory")]
        public void ClearUpdateFilesDirectory()
        {
            Services.ClearUpdateFilesDirectory(ConfigurationManager.UpdateFilesDirectory);
        }

        [SoapMethod("DeleteFileOrDirectory")]
        public string DeleteFileOrDirectory(FileObject fileObject)
        {
            return Services.DeleteFileOrDirectory(fileObject);
        }

        [SoapMethod("GetConfigurationFile")]
        public string GetConfigurationFile()
        {
            return Services.GetConfigurationFile();
        }

        [SoapMethod("SetConfigurationFile")]
        public void SetConfigurationFile(string configurationFile)
        {
            Services.SetConfigurationFile(configurationFile, SERVICENAME);
        }

        [SoapMethod("GetPolicyCacheFile")]
        public string GetPolicyCacheFile()
        {
            return Services.GetPolicyCacheFile();
        }

        [SoapMethod("SetPolicyCacheFile")]
        public void SetPolicyCacheFile(string policyCache)
        {
            Services.SetPolicyCacheFile(policyCache, SERVICENAME);
        }

        /// <summary>
        /// delay is passed through unchanged; its unit and use are left to
        /// BRABENOServices.RestartService.
        /// </summary>
        [SoapMethod("RestartService")]
        public void RestartService(int delay)
        {
            Services.RestartService(SERVICENAME, delay);
        }

        [SoapMethod("GetApplicationMaintainerLog")]
        public string GetApplicationMaintainerLog()
        {
            return Services.GetApplicationMaintainerLog();
        }

        [SoapMethod("GetLog")]
        public string GetLog(bool getAll)
        {
            return Services.GetLog(getAll);
        }

        [SoapMethod("ClearLog")]
        public void ClearLog()
        {
            Services.ClearLog();
        }

        [SoapMethod("GetFolderAndFileInfo")]
        public string GetFolderAndFileInfo(bool verbose)
        {
            return Services.GetFolderAndFileInfo(verbose);
        }

        [SoapMethod("GetServerTime")]
        public string GetServerTime()
        {
            return Services.GetServerTime();
        }
    }
}
