/*
 * Singleton operations for a remotely managed service: saving uploaded files, deleting files,
 * reading and replacing its configuration and policy cache files, reading and clearing log4net
 * logs, and running select queries into files that are then served back by size, MD5 hash and
 * offset-based chunks. File names given to UploadFile, DeleteFileOrDirectory, ExecuteSelectQuery,
 * DownloadChunk, GetFileSize and CheckFileHash are resolved through GetPathInsideBaseDirectory,
 * which rejects anything that resolves outside the service or query data directory. Restarts and
 * updates are not done in-process: ServiceRestart and ServiceUpdateRestart start the
 * ApplicationMaintainer executable from the base directory with the command, current process id,
 * service name and delay, and the public caller then sleeps three seconds. Many public methods log
 * a caught exception and rethrow it unchanged.
 */
#region Using

using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using log4net;
using log4net.Repository;
using log4net.Repository.Hierarchy;

using DataConnectionManager;
using IDataConnection = DataConnectionManager.IDataConnection;

using LogHelper;

#endregion


namespace DQSBLL
{
    /// <summary>
    /// Holds no instance fields, so every method works only from its arguments, the application
    /// base directory and the static logger; callers reach it through Instance.
    /// </summary>
    public sealed class BRABENOServices
    {
        #region Singleton pattern implementation
        /// <summary>
        /// Created once during type initialisation, so Instance needs no locking and always returns
        /// this same object.
        /// </summary>
        private static readonly BRABENOServices _instance = new BRABENOServices();
        #endregion

        #region Declarations
        /// <summary>
        /// Logger named DQSBLL obtained from LogHelper; ClearLog casts it to log4net's
        /// LoggerWrapperImpl, so it must be a log4net wrapper for that method to work.
        /// </summary>
        private static readonly log4net.ILog log = LogHelper.BrabenoLog.Instance.Log("DQSBLL");
        #endregion

        /// <summary>
        /// Dummy call to test connection for query and update operations
        /// </summary>

        #region Helper Methods

        public string GetServerTime()
        {
            // Local server time with two-digit day, month and year, dash-separated, followed by a
            // 24-hour clock time.
            string servertime = DateTime.Now.ToString("dd-MM-yy HH:mm:ss");
            if (log.IsInfoEnabled)
                log.Info("Returning servertime: " + servertime);
            return servertime;
        }
        /// <summary>
        /// Returns the server time after waiting five minutes
        /// </summary>
        public string GetServerTimeInTwenty()
        {
            // The time is captured before the wait, so the returned value is the moment the call
            // started, not when it returns.
            string servertime = DateTime.Now.ToString("dd-MM-yy HH:mm:ss");
            // 1000 * 60 * 5 milliseconds is 300000, so the request thread is held for five
            // minutes.
            System.Threading.Thread.Sleep(1000 * 60 * 5);
            return servertime;
        }

        #endregion Helper Methods	

        #region Instance
        public static BRABENOServices Instance
        {
            get
            {
                return BRABENOServices._instance;
            }
        }

        #endregion Instance
        
        #region Upload and update methods

        /// <param name="fileObj">fileObject ooutputstream</param>
        public string UploadUpdates(DataQueryService.FileObject fileObj, string updateFilesDirectoryName)
        {
            try
            {
                if (log.IsInfoEnabled) log.Info("Saving uploaded file");
                // A null or empty directory name is rejected before anything is written.
                if (string.IsNullOrEmpty(updateFilesDirectoryName))
                    throw new ArgumentException(updateFilesDirectoryName);
                string fullname = fileObj.fileFullName;
                // Only the file name part of the client path is kept: a fileFullName of
                // updates\svc.dll with directory Upd is stored as <base>\Upd\svc.dll.
                FileInfo fileinfo = new FileInfo(fullname);

                // The update directory is taken relative to the application base directory;
                // Path.Combine uses it as given if it is rooted.
                fullname = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, updateFilesDirectoryName);
                fullname = Path.Combine(fullname, fileinfo.Name);
                FileInfo fi = new FileInfo(fullname);
                DirectoryInfo directoryinfo = fi.Directory;

                // DirectoryInfo.Create builds any missing intermediate folders too, so the write
                // below has somewhere to go.
                if (!directoryinfo.Exists)
                {
                    if (log.IsInfoEnabled)
                        log.Info("Creating directory: " + directoryinfo.FullName);
                    directoryinfo.Create();
                }
                if (log.IsInfoEnabled)
                    log.Info("Saving file to: " + fullname);
                // FileMode.Create truncates an existing file of the same name, so a repeated
                // upload replaces the earlier one.
                using (FileStream wstrm = fi.Open(FileMode.Create, FileAccess.Write))
                {
                    wstrm.Write(fileObj.fileBytes, 0, fileObj.fileBytes.Length);
                    wstrm.Flush();
                    wstrm.Close();
                }
                if (log.IsInfoEnabled)
                    log.Info("File uploaded and saved succesfully");
                return "File uploaded and saved succesfully";

            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <param name="fileObj">fileobject</param>
        public string UploadFile(DataQueryService.FileObject fileObj)
        {
            try
            {
                if (log.IsInfoEnabled) log.Info("Saving uploaded file: " + fileObj.fileFullName);
                string fullname = fileObj.fileFullName;

                // Unlike UploadUpdates, the relative folders in fileFullName are kept, but the
                // resolved path must lie below the base directory or UnauthorizedAccessException
                // is thrown before anything is created.
                FileInfo fi = new FileInfo(GetPathInsideBaseDirectory(AppDomain.CurrentDomain.BaseDirectory, fullname));
                if (log.IsInfoEnabled) log.Info("Basedirectory: " + AppDomain.CurrentDomain.BaseDirectory);
                fullname = fi.FullName;
                if (log.IsInfoEnabled) log.Info("Path: " + fullname);

                DirectoryInfo di = fi.Directory;

                if (!di.Exists)
                {
                    if (log.IsInfoEnabled)
                        log.Info("Creating directory: " + di.FullName);
                    di.Create();
                }
                if (log.IsInfoEnabled)
                    log.Info("Saving file to: " + fullname);
                // An existing file is overwritten; fileBytes are written in one call from offset
                // zero.
                using (FileStream wstrm = fi.Open(FileMode.Create, FileAccess.Write))
                {
                    wstrm.Write(fileObj.fileBytes, 0, fileObj.fileBytes.Length);
                    wstrm.Flush();
                    wstrm.Close();
                }
                if (log.IsInfoEnabled)
                    log.Info("File uploaded and saved succesfully");
                return "File uploaded and saved succesfully";

            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <summary>
        /// Performs serviceupgrade and restart
        /// </summary>
        public void UpdateService(string servicename, string updateFilesDirectory)
        {
            try
            {
                // Passes delay 5 and the update directory to ApplicationMaintainer with the
                // file-update command; Process.Start returns once the helper is launched, without
                // waiting for it.
                ServiceUpdateRestart(COMMANDS.FILE_UPDATE_RESTART, AppType.WINDOWS_SERVICE, servicename, 5, updateFilesDirectory);
                // Holds the caller for three seconds after the helper has been started, before the
                // call returns.
                System.Threading.Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                    log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        #endregion Upload and update methods

        #region File operations

        private void ServiceRestart(string command, string applicationType, string servicename, int delay)
        {
            Process pr = Process.GetCurrentProcess();
            string procId = pr.Id.ToString();
            string procPath = System.AppDomain.CurrentDomain.BaseDirectory;
            // For command simpleRestartOnly, pid 4120, service My Svc and delay 5 this gives -C
            // simpleRestartOnly -A windowsService -P 4120 -N "My Svc" -D 5; only the name is
            // quoted, as the shown callers pass constants and numbers without spaces for the rest.
            string arguments = "-C " + command + " -A " + applicationType + " -P " + procId + " -N " + QuoteArgument(servicename) + " -D " + delay;
            Process.Start(Path.Combine(procPath, "ApplicationMaintainer"), arguments);
        }

        /// <summary>
        /// Method to update the service
        /// </summary>
        private void ServiceUpdateRestart(string command, string applicationType, string servicename, int delay, string updateFilesDirectory)
        {
            Process pr = Process.GetCurrentProcess();
            string procId = pr.Id.ToString();
            string procPath = System.AppDomain.CurrentDomain.BaseDirectory;
            // Same switches as ServiceRestart plus -U with the quoted update directory, passed as
            // given rather than resolved against the base directory.
            string arguments = "-C " + command + " -A " + applicationType + " -P " + procId + " -N " + QuoteArgument(servicename) + " -D " + delay + " -U " + QuoteArgument(updateFilesDirectory);
            Process.Start(Path.Combine(procPath, "ApplicationMaintainer"), arguments);
        }

        /// <summary>
        /// Wraps a value in quotes so it is passed as a single command line argument
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are dropped because they would end the argument early; null
            // becomes an empty quoted argument.
            string unquoted = (value ?? string.Empty).Replace("\"", string.Empty);
            int trailingBackslashes = unquoted.Length - unquoted.TrimEnd('\\').Length;
            return "\"" + unquoted + new string('\\', trailingBackslashes) + "\"";
        }

        #endregion File operations

        #region Filehandling Methods

        /// <summary>
        /// Method to remove a file or a folder
        /// </summary>
        public string DeleteFileOrDirectory(DataQueryService.FileObject fileObj)
        {
            try
            {
                // A null or empty name is refused here with its own message before any path is
                // resolved.
                if (string.IsNullOrEmpty(fileObj.fileFullName))
                    throw new InvalidOperationException("No file or directory specified in request");

                if (log.IsInfoEnabled) log.Info("Deleting file or directory: " + fileObj.fileFullName);
                string fullname = GetPathInsideBaseDirectory(AppDomain.CurrentDomain.BaseDirectory, fileObj.fileFullName);
                FileInfo file = new FileInfo(fullname);
                // Both views are built on the same path; the file check runs first, so a path
                // naming a file never reaches the directory branch.
                DirectoryInfo directory = new DirectoryInfo(fullname);
                string returnvalue = string.Empty;
                if (file != null && file.Exists)
                {
                    file.Delete();
                    if (log.IsInfoEnabled) log.Info("File: " + file.FullName + " deleted succesfully");
                }
                else if (directory != null && directory.Exists)
                {
                    // The recursive flag removes the directory with all its contents.
                    directory.Delete(true);
                    if (log.IsInfoEnabled) log.Info("Directory: " + directory.FullName + " deleted succesfully");
                }
                else
                {
                    // A path that is neither an existing file nor a directory is an error rather
                    // than a silent success.
                    throw new InvalidOperationException("No such file or directory exists: " + fullname);
                }
                if (log.IsInfoEnabled) log.Info("File or directory deleted succesfully");
                // Success always returns the empty string; failures surface only as exceptions.
                return returnvalue;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <summary>
        /// Resolves a path relative to a base directory (the service directory, the query data folder)
        /// and ensures it stays below that directory
        /// </summary>
        private static string GetPathInsideBaseDirectory(string directory, string relativePath)
        {
            // Normalises the base and makes it end with a separator, so C:\svc cannot match a
            // sibling such as C:\svc2\x.txt in the prefix test.
            string baseDirectory = Path.GetFullPath(directory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
            // The comparison ignores case, and a result equal to the base itself, as from . or an
            // empty name, is also rejected, so callers only get a path strictly below the base.
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseDirectory.Length)
                throw new UnauthorizedAccessException("Path is outside its directory: " + relativePath);
            return fullPath;
        }

        /// <summary>
        /// Method to delete all update files from UpdateFilesDirectory
        /// </summary>
        public void ClearUpdateFilesDirectory(string updateFilesDirectory)
        {
            // The directory is resolved against the application base directory, the same way
            // UploadUpdates stores files into it.
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, updateFilesDirectory));
            if (!directory.Exists)
            {
                if (log.IsWarnEnabled) log.Warn("UpdateFilesDirectory does not exist");
                // A missing directory is logged as a warning and reported to the caller as
                // DirectoryNotFoundException.
                throw new DirectoryNotFoundException(directory.FullName);
            }
            else
            {
                if (log.IsInfoEnabled) log.Info("Deleting files all files in directory: " + directory.Name);
                // Only files directly in the directory are deleted; subdirectories and their files
                // stay as they are.
                foreach (FileInfo file in directory.GetFiles())
                {
                    try
                    {
                        file.Delete();
                        if (log.IsInfoEnabled) log.Info("Files deleted successfully");
                    }
                    catch (Exception)
                    {
                        if (log.IsErrorEnabled) log.Error("Unable to delete file: " + file.FullName);
                        // The first file that cannot be deleted stops the loop, so files after it
                        // remain.
                        throw;
                    }                 
                }
            }
        }

        #endregion Filehandling Methods

        #region Setup config -and policyCache files

         /// <summary>
        /// Sets the policyCache file and restarts the service
        /// </summary>
        /// <param name="policyCache">policyCache file</param>
        public void SetPolicyCacheFile(string policyCache, string servicename)
        {
            try
            {
                //The policyCache file is always taken from the servicedir
                string configurationFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wse3policyCache.config");

                if (log.IsInfoEnabled) log.Info("Current configuration file: " + configurationFilePath);
                //Backup old configfile
                if (log.IsInfoEnabled) log.Info("Creating backup wsePolicyCache file: " + configurationFilePath + ".bak");
                FileInfo oldFile = new FileInfo(configurationFilePath);
                // Copies the current file to .bak, replacing an earlier backup; if
                // wse3policyCache.config is missing, CopyTo throws and nothing is written or
                // restarted.
                oldFile.CopyTo(configurationFilePath + ".bak", true);
                //Save new configfile
                if (log.IsInfoEnabled) log.Info("Overwiting old wsePolicyCache...");
                // append false replaces the whole file, and Encoding.UTF8 writes a byte order mark
                // before the text.
                using (StreamWriter writer = new StreamWriter(configurationFilePath, false, System.Text.Encoding.UTF8))
                {
                    writer.Write(policyCache);
                    writer.Flush();
                    writer.Close();
                }
                //start procedure to stop and restart service
                ServiceRestart(COMMANDS.SIMPLE_RESTART_ONLY, AppType.WINDOWS_SERVICE, servicename, 5);
                // The line above starts the helper with the simple-restart command and delay 5
                // only after the new file is written; this sleep then holds the caller three
                // seconds.
                System.Threading.Thread.Sleep(3000);

            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

         /// <summary>
         /// Returns the wse3policyCache file
         /// </summary>
         /// <returns>wse3policyCache file in clear text</returns>
         public string GetPolicyCacheFile()
         {
             // Reads the same fixed file in the base directory that SetPolicyCacheFile writes,
             // decoded as UTF-8; a missing file surfaces as a logged, rethrown exception.
             string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wse3policyCache.config");
             string filecontent = null;
             try
             {
                 using (StreamReader reader = new StreamReader(filepath, System.Text.Encoding.UTF8))
                 {
                     filecontent = reader.ReadToEnd();
                     reader.Close();
                 }
                 return filecontent;
             }
             catch (Exception ex)
             {
                 if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                 throw;
             }
         }

        /// <summary>
        /// Method to get the configuration file
        /// </summary>
        public string GetConfigurationFile()
        {
            // The running application domain's configuration file, the same path
            // SetConfigurationFile overwrites.
            string filepath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string filecontent = null;
            try
            {
                using (StreamReader reader = new StreamReader(filepath, System.Text.Encoding.UTF8))
                {
                    filecontent = reader.ReadToEnd();
                    reader.Close();
                }
                return filecontent;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <summary>
        /// Sets the configuration file and restarts the service
        /// </summary>
        /// <param name="configurationFile">configurationfile</param>
        public void SetConfigurationFile(string configurationFile, string servicename)
        {
            try
            {
                string configurationFilePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
               
                if (log.IsInfoEnabled) log.Info("Current configuration file: " + configurationFilePath);
                //Backup old configfile
                if (log.IsInfoEnabled) log.Info("Creating backup configuration file: " + configurationFilePath + ".bak");
                FileInfo oldFile = new FileInfo(configurationFilePath);
                // The backup goes beside the configuration file with .bak appended, replacing any
                // earlier one; the new text is written only if this copy succeeds.
                oldFile.CopyTo(configurationFilePath + ".bak", true);
                //Save new configfile
                if (log.IsInfoEnabled) log.Info("Overwiting old config...");
                using (StreamWriter writer = new StreamWriter(configurationFilePath, false, System.Text.Encoding.UTF8))
                {
                    writer.Write(configurationFile);
                    writer.Flush();
                    writer.Close();
                }
                //start procedure to stop and restart service
                ServiceRestart(COMMANDS.CONF_UPDATE_RESTART, AppType.WINDOWS_SERVICE, servicename, 5);
                // The line above launches the helper with the config-update command and delay 5
                // after the file is rewritten, so the new file is in place before the helper
                // starts.
                System.Threading.Thread.Sleep(3000);

            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        #endregion Setup config -and policyCache files

        #region Applevel operatons

        /// <summary>
        /// Restart method
        /// </summary>
        public void RestartService(string servicename, int delay)
        {
            try
            {
                // Unlike the other restart paths, the caller chooses the delay passed on -D.
                ServiceRestart(COMMANDS.SIMPLE_RESTART_ONLY, AppType.WINDOWS_SERVICE, servicename, delay);
                System.Threading.Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }
        /// <summary>
        /// Method to clear the log
        /// </summary>
        public void ClearLog()
        {
            try
            {
                //Get logger
                log4net.Repository.Hierarchy.Logger logger = (log4net.Repository.Hierarchy.Logger)((log4net.Core.LoggerWrapperImpl)log).Logger;
                //Go through all appenders in log
                foreach (log4net.Appender.IAppender appender in logger.Parent.Appenders)
                {
                    // Walks the appenders of the parent of the DQSBLL logger; each must derive
                    // from AppenderSkeleton for this cast to succeed.
                    log4net.Appender.AppenderSkeleton appenderSkeleton = (log4net.Appender.AppenderSkeleton)appender;
                    //Find FileAppenders
                    log4net.Appender.FileAppender fileAppender = null;
                    string loggingFile = null;
                    // Only file appenders are reset; other appenders are left untouched.
                    if (appenderSkeleton is log4net.Appender.FileAppender)
                    {
                        //Get filname
                        fileAppender = appenderSkeleton as log4net.Appender.FileAppender;
                        // The path is read before closing because SafeOpenFile below needs it to
                        // reopen the same file.
                        loggingFile = fileAppender.File;
                        //Close the appender itself before "deleting" logging file
                        InvokeInstanceMethod(fileAppender, "CloseFile", new object[] { });
                        //Delete the logging file
                        FileInfo fi = new FileInfo(loggingFile);
                        // The appender's file was closed just above so the appender does not hold
                        // it during deletion; FileInfo.Delete does nothing if it is already gone,
                        // and SafeOpenFile then reopens the same path with the appender's append
                        // setting so logging continues into a fresh file.
                        fi.Delete();
                        //Reset the appender
                        InvokeInstanceMethod(fileAppender, "SafeOpenFile", new object[] { loggingFile, fileAppender.AppendToFile });
                    }
                }
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Exception", ex);
                throw;
            }
        }

        /// <summary>
        /// Helper method to invoke protected method within log4net reponsible for deletion
        /// </summary>
        private static object InvokeInstanceMethod(object classInstance, string methodName, object[] methodParameters)
        {
            BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic; // Get at the non-public methods of the class
            // Searches the runtime type for a non-public instance method, which is how the
            // protected CloseFile and SafeOpenFile of FileAppender are reached; an overloaded name
            // makes GetMethod throw AmbiguousMatchException.
            MethodInfo methodInfo = classInstance.GetType().GetMethod(methodName, bindingFlags);
            // A missing method is reported with its name rather than as a null reference.
            if (methodInfo == null)
                throw new Exception("Method not found" + methodName);
            try
            {
                // Returns whatever the invoked method returns, null for a void method.
                return methodInfo.Invoke(classInstance, methodParameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Method to get the log from the ApplicationMainteiner
        /// </summary>
        public string GetApplicationMaintainerLog()
        {
            //Get path to updateMaintainer log
            string logContent = null;
            try
            {
                // Reads AppMaintainerLog.txt from the base directory in the system default
                // encoding; FileInfo.FullName normalises the joined path before opening.
                using (StreamReader reader = new StreamReader(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\AppMaintainerLog.txt").FullName, System.Text.Encoding.Default))
                {
                    logContent = reader.ReadToEnd();
                    reader.Close();
                }
                return logContent;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <summary>
        /// Method to return Logfile
        /// </summary>
        public string GetLog(bool getAll)
        {
            StringBuilder stringBuilder = new StringBuilder();
            FileInfo logfile = null;
            string logContent = string.Empty;
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // Without getAll only log.txt is returned, and a missing file throws
                // FileNotFoundException from GetServiceLog.
                if (!getAll)
                {
                    logfile = new FileInfo(Path.Combine(basePath, "log.txt"));
                    return GetServiceLog(logfile.FullName);
                }
                else
                {
                    // With getAll, log.txt, then log.txt.1, log.txt.2 and onwards are read until
                    // the first missing number, so a gap ends the scan and later files are
                    // skipped.
                    int i = 0;
                    while (true)
                    {
                        if (i == 0)
                        {//first we need to use the root logfile first
                            logfile = new FileInfo(Path.Combine(basePath, "log.txt"));
                        }
                        else
                        {//we found any root file...start looking for number files
                            logfile = new FileInfo(Path.Combine(basePath, "log.txt." + i));
                        }
                        if (logfile.Exists)
                        {//read the logfile and put it in front of the collected logs
                            logContent = GetServiceLog(logfile.FullName);
                            // Each file and then its three header lines are inserted at the front,
                            // so the result runs from the highest number down to log.txt: with
                            // log.txt and log.txt.1 it is the LOG 1 header, log.txt.1, the LOG 0
                            // header, log.txt.
                            stringBuilder.Insert(0, logContent);
                            stringBuilder.Insert(0, "********************************** ****************************************\n");
                            stringBuilder.Insert(0, string.Format("********************************LOG {0}***********************************", i));
                            stringBuilder.Insert(0, "*********************************** ***************************************");
                            i++;
                        }
                        else
                        {//jump out of while loop, we are done, logfilelist is ready for reading
                            // If log.txt itself is missing the loop stops at once and the empty
                            // string is returned.
                            break;
                        }
                    }
                    return stringBuilder.ToString();
                }
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) log.Error("Throwing exception: ", ex);
                throw;
            }
        }

        /// <summary>
        /// Helper method
        /// </summary>
        private string GetServiceLog(string logfile)
        {
            FileInfo info = new FileInfo(logfile);
            if (!info.Exists)
                throw new FileNotFoundException(logfile);
            string logfilestring = string.Empty;

            FileStream stream = null;
            try
            {

                // FileShare.ReadWrite lets the file be opened while another stream still has it
                // open for writing, such as an active log4net appender.
                stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.Default))
                {
                    logfilestring = reader.ReadToEnd();
                }
                return logfilestring;
            }
            finally
            {
                // Closed here as well as by disposing the reader; closing an already closed stream
                // has no effect.
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        public string GetFolderAndFileInfo(bool verbose)
        {
            FolderstructureReader.FolderReaderXML reader = new FolderstructureReader.FolderReaderXML();
            string path = AppDomain.CurrentDomain.BaseDirectory;
            // Describes the application base directory through FolderReaderXML, passing verbose on
            // unchanged.
            return reader.GetFolderStructure(path, verbose);
        }
        #endregion Applevel operatons

        #region Query logic

        public IDataConnection.ReturnDataInfo ExecuteSelectQuery(IDataConnection.SelectQueryMessage selectQueryMessage, string queryDataPath)
        {
            try
            {
                // The output file named by the client must resolve below queryDataPath, checked
                // before anything is logged or executed.
                FileInfo outputfile = new FileInfo(GetPathInsideBaseDirectory(queryDataPath, selectQueryMessage.fileName));
                if (log.IsDebugEnabled)
                    log.Debug("ExecuteSelectQuery request received...");
                string message = "SelectQueryMessage:\r\n";
                message += "Accountingname: ";
                // A null or empty accounting name is logged as the word null.
                message += string.IsNullOrEmpty(selectQueryMessage.accountingName) ? "null\r\n" : selectQueryMessage.accountingName + "\r\n";
                message += "Connectionname: " + selectQueryMessage.connectionName + "\r\n";
                message += "Path: " + queryDataPath + "\r\n";
                message += "Filename: " + selectQueryMessage.fileName + "\r\n";
                message += "Combined: " + outputfile.FullName + "\r\n";
                message += "SelectQuery: " + selectQueryMessage.selectQuery;
                if (log.IsInfoEnabled) log.Info(message);
                if (log.IsDebugEnabled)
                    log.Debug("Preparing execution of query...");
                // The connection is looked up by name in DataConnectionFactory; any failure to
                // find or create it is rethrown after logging.
                IDataConnection.IConnection datacon = DataConnectionFactory.Instance.GetConnection(selectQueryMessage.connectionName);
                // The output folder is created before the query runs, since the connection is
                // handed the full output path to write to.
                if (!outputfile.Directory.Exists)
                    outputfile.Directory.Create();
                if (log.IsDebugEnabled)
                    log.Debug("Execution query.....");
                // The connection's ReturnDataInfo is passed back to the caller unchanged.
                return datacon.ExecuteSelectQuery(selectQueryMessage.selectQuery, outputfile.FullName, selectQueryMessage.accountingName);
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("An error occured during execution of query", ex);
                }
                throw;
            }
        }

        public byte[] DownloadChunk(DataQueryService.FileInfoObject fileInfoObj, string queryDataPath)
        {
            // Offset 0 marks the first chunk of a download and is the only request that logs the
            // start banner.
            if (log.IsInfoEnabled && fileInfoObj.offset == 0)
                log.Info("*********Chunk based client download started*********");
            string filepath = string.Empty;
            // With an empty queryDataPath the path stays empty, the existence check fails and
            // FileNotFoundException is thrown.
            if (!String.IsNullOrEmpty(queryDataPath))
                filepath = GetPathInsideBaseDirectory(queryDataPath, fileInfoObj.fileName);

            if (!File.Exists(filepath))
                throw new FileNotFoundException(filepath);
            if (log.IsInfoEnabled)
                log.Info("File: " + filepath);
            long filesize = new FileInfo(filepath).Length;
            if (log.IsInfoEnabled)
                log.Info("FileSize: " + filesize);
            // An offset equal to the file size passes and reads zero bytes, returning an empty
            // array; only offsets past the end are refused.
            if (fileInfoObj.offset > filesize)
                throw new InvalidOperationException("Invalid Download Offset\r\n" + String.Format("The file size is {0}, received request for offset {1}", filesize, fileInfoObj.offset));
            try
            {
                //create stream to read file 
                using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (log.IsInfoEnabled)
                        log.Info("File offset: " + fileInfoObj.offset);
                    fs.Seek(fileInfoObj.offset, SeekOrigin.Begin); //set offset (position to start read)

                    //create buffer to transfer the data
                    byte[] buffer = new byte[fileInfoObj.bufferSize];

                    // Reads at most bufferSize bytes from the offset: for a 10-byte file and
                    // bufferSize 4, offsets 0 and 4 give full buffers and offset 8 gives 2 bytes.
                    int bytesRead = fs.Read(buffer, 0, fileInfoObj.bufferSize);
                    if (log.IsInfoEnabled)
                        log.Info("Bytes read: " + bytesRead);
                    // A short read is returned trimmed to bytesRead and logged as the last chunk;
                    // a full read returns the whole buffer.
                    if (bytesRead != fileInfoObj.bufferSize)
                    { //less data read than requested, this is the last chunk
                        byte[] lastChunk = new byte[bytesRead];
                        Array.Copy(buffer, lastChunk, bytesRead);
                        if (log.IsInfoEnabled)
                            log.Info("*********Chunk based client download done*********");
                        return lastChunk;
                    }

                    if (log.IsInfoEnabled)
                        log.Info("Returning data..");
                    return buffer;
                } //read value
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                    log.Error("An error occurred during download of file chunk.", ex);
                throw;
            }
        }

        public long GetFileSize(string FileName, string queryDataPath)
        {
            // A null or empty queryDataPath falls back to the application base directory, as
            // combining with an empty string leaves the base unchanged.
            if (string.IsNullOrEmpty(queryDataPath))
                queryDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, queryDataPath ?? string.Empty);

            string filepath = GetPathInsideBaseDirectory(queryDataPath, FileName);
            if (!File.Exists(filepath))
                throw new FileNotFoundException(filepath);
            return new FileInfo(filepath).Length;
        }

        public List<string> GetFilesList(string queryDataPath)
        {
            List<string> fileNamesList = new List<string>();
            // Lists only files directly in queryDataPath and returns bare names;
            // Directory.GetFiles throws if the folder does not exist.
            string[] filePaths = Directory.GetFiles(queryDataPath);
            foreach (string path in filePaths)
                fileNamesList.Add(Path.GetFileName(path));
            return fileNamesList;
        }

        public string CheckFileHash(string FileName, string queryDataPath)
        {
            string filepath = GetPathInsideBaseDirectory(queryDataPath, FileName);
            // MD5 of the whole file, streamed through a 4096-byte buffer with read sharing.
            MD5CryptoServiceProvider cryptoProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] buffer;
            using (FileStream filestream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
            {
                buffer = cryptoProvider.ComputeHash(filestream);
            }

            // Formats the 16 hash bytes as uppercase hex pairs joined by hyphens, 47 characters in
            // all.
            return System.BitConverter.ToString(buffer);
        }


        #endregion Query logic
    }

}
