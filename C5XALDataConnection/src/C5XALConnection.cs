using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Win32;

using aejw.Network;

using log4net;

using DataConnectionManager.IDataConnection;
using LogHelper;

using FastDataSetSerialization;

namespace C5XALDataConnection
{
	public class C5XALConnection : IConnection
	{
		private ProcessStartInfo c5StartInfo;
		
		private const string QUERYFILENAME = "SelectQuery.xal";
		private const string OUTPUTFILE = "Output.txt";
		private const string C5GUI = "C5W32";
		private const string C5CONSOLE = "C5W32C";
		internal const string TABLENAME = "Record";
		internal const string DATASETNAME = "DataSet";
		// 10 seconds
		private const int C5EXECUTION_TIMEOUT = 10000;

		private string XALOutputDir;
		// The following variables are read from config file. Each of them has their own section within the configuration file.
		private bool c5shutdown; // ConfigFile section: C5XALDataConnection/Settings
		private bool deleteScripts; // ConfigFile section: C5XALDataConnection/Settings
		private string c5InstallDir; // ConfigFile section: C5XALDataConnection/Settings
		private string executable; // ConfigFile section: C5XALDataConnection/Settings
		private string XALScriptDir; // ConfigFile section: C5XALDataConnection/Settings
		private bool c5PreShutdown; // ConfigFile section: C5XALDataConnection/Settings
		private bool deleteOutputFile; // ConfigFile section: C5XALDataConnection/Settings
		private string datafileFullName;
		private string xalQueryFileFullName;
		
		private string queryValidationStr; // ConfigFile section: C5XALDataConnection/QueryValidation
		private string runAsUser; // ConfigFile section: C5XALDataConnection/C5UserSettings
		private string C5AccountingName; // ConfigFile section: C5XALDataConnection/C5UserSettings
		private int c5ExecutionTimeout; // ConfigFile section: C5XALDataConnection/Settings
		private int c5FileSizeThreshold; // ConfigFile section: C5XALDataConnection/Settings
		private bool c5IsMultipleUsersLicense; // ConfigFile section: C5XALDataConnection/C5UserSettings

		// Network share related configuration
		private bool mapNetworkDrive; // ConfigFile section: C5XALDataConnection/Settings
		private string networkShare; // ConfigFile section: C5XALDataConnection/Settings

		private readonly ILog log = BrabenoLog.Instance.Log("C5XALDataConnection");
		
		public C5XALConnection()
		{
			#region Initial configuration

			if (log.IsInfoEnabled)
			{
				log.Info("Reading Configuration Values from Config File");
			}
			try
			{
				// Get Installation path of C5
				RegistryKey regKey = Registry.LocalMachine;
				regKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft C5");
				if (regKey == null)
				{
				    string errText = @"Unable to open registry key: SOFTWARE\Microsoft C5";
				    errText += "\r\nTrying to read default installation path from config";
					if (log.IsErrorEnabled)
					{
						log.Error(errText);
					}
				    c5InstallDir =
				        ReadConfigValue("C5XALDataConnection/Settings", "DefaultC5InstallDir");

				    if (String.IsNullOrEmpty(c5InstallDir))
				    {
				        throw new InvalidOperationException(
				            "Unable to determine intstallation path for C5");
				    }
				}
                else
				{
				    c5InstallDir = (string) regKey.GetValue("InstallPath");
				    regKey.Close();
				    if(log.IsInfoEnabled)
				    {
				        log.Info("C5 installation directory read from registry: " + c5InstallDir);
    				}
				}


				if (String.IsNullOrEmpty(c5InstallDir))
				{
					string errorText = @"C5 registry installation directory entry not found on local machine";
					if (log.IsErrorEnabled)
					{
						log.Error(errorText);
					}
					throw new InvalidOperationException(errorText);
				}

                XALOutputDir = Path.Combine(c5InstallDir, @"XALScripts");
				XALScriptDir = Path.Combine(c5InstallDir, @"XALScripts");


			    c5shutdown = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "PostScriptShutdown"));
			    deleteScripts = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "DeleteTmpXALScrips"));
			    executable = ReadConfigValue("C5XALDataConnection/Settings", "Executable");
			    c5PreShutdown = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "ForceC5PreQueryShutdown"));
			    deleteOutputFile = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "DeleteTmpOutputDataFile"));
			    queryValidationStr = ReadConfigValue("C5XALDataConnection/QueryValidation", "RegEx");
			    C5AccountingName = ReadConfigValue("C5XALDataConnection/C5UserSettings", "C5AccountingName");
			    runAsUser = ReadConfigValue("C5XALDataConnection/C5UserSettings", "RunAsUser");
			    c5IsMultipleUsersLicense = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/C5UserSettings", "C5IsMultipleUserLicense"));
			    c5ExecutionTimeout = int.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "C5ExecutionTimeout"));
			    c5FileSizeThreshold = int.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "C5DataFileSizeThreshold"));

			    // Get network share configuration
			    mapNetworkDrive = bool.Parse(
			        ReadConfigValue("C5XALDataConnection/Settings", "MapNetworkDrive"));
			    if (mapNetworkDrive)
			    {
			        networkShare =
			            ReadConfigValue("C5XALDataConnection/Settings", "NetworkShare");
			    }
			}
			catch (Exception e)
			{
				if (log.IsErrorEnabled)
				{
					log.Error("Error reading configuration file: ", e);
				}
				throw;
			}
			if (log.IsInfoEnabled)
			{
				log.Info("Reading Configuration Values from Config File done!!");
			}

			datafileFullName = Path.Combine(XALOutputDir, OUTPUTFILE);
			xalQueryFileFullName = Path.Combine(XALScriptDir, QUERYFILENAME);
			#endregion

			#region Network drive mapping

			// Now check to see if we need to map a network drive
			if (mapNetworkDrive)
			{
				if (log.IsInfoEnabled)
				{
					log.Info("Mapping network drive...");
				}
				// Check to see if C5 is configured to run from a mapped drive that is not
				// mapped by default (e.g. running C5 off of a network share). If so, then
				// we need to map this drive.
				FileInfo tmpC5ExecFileInfo =
					new FileInfo(Path.Combine(c5InstallDir, executable));
				string localDrive = tmpC5ExecFileInfo.Directory.Root.Name;
				if (!tmpC5ExecFileInfo.Exists)
				{
					if (log.IsInfoEnabled)
					{
						log.Info(@"Mapping drive: " + localDrive + " to network path: " +
						         networkShare);
					}
					NetworkDrive driveToMap =
						new NetworkDrive();
					try
					{
						driveToMap.Force = false;
						driveToMap.Persistent = false;
						driveToMap.LocalDrive = localDrive;
						driveToMap.PromptForCredentials = false;
						driveToMap.ShareName = networkShare;
						driveToMap.SaveCredentials = false;
						driveToMap.MapDrive();
						if (log.IsInfoEnabled)
						{
							log.Info(@"Network drive was mapped successfully.");
						}
					}
					catch (Exception ex)
					{
						log.Error(@"Unable to map network drive." + "\r\n" + ex);
					}
					driveToMap = null;
				}
				else
				{
					if (log.IsInfoEnabled)
					{
						log.Info(@"Network drive " + localDrive +
						         " was already mapped, move along.");
					}
				}
			}
			#endregion	
		}
		

		public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string C5AccountingName)
		{
			if (!String.IsNullOrEmpty(C5AccountingName))
			{
				if (log.IsInfoEnabled)
				{
					log.Info(@"Overriding default C5 accounting name (" + this.C5AccountingName +
					         ") with client specified name: " + C5AccountingName);
				}
				return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, C5AccountingName);
			}
			return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, this.C5AccountingName);
		}

		public ReturnDataInfo ExecuteSelectQuery(string selectQuery, string serializedDataSetFile)
		{
			return DoExecuteSelectQuery(selectQuery, serializedDataSetFile, this.C5AccountingName);	
		}

		private ReturnDataInfo DoExecuteSelectQuery(string selectQuery, string serializedDataSetFile, string accountingName)
		{
			ReturnDataInfo returnDataInfo = null;

			#region Check if C5 is already running

			// Only check whether C5 is already running when no pre-query shutdown is forced
			// and no multiple users license is configured
			if (!c5PreShutdown && !c5IsMultipleUsersLicense)
			{
				if (log.IsInfoEnabled)
				{
					log.Info("Force C5 pre script shutdown not set, checking if process is running");
				}

				// Check if C5 is already running in GUI mode
				if (Process.GetProcessesByName(C5GUI).Length != 0)
				{
					if (log.IsInfoEnabled)
					{
						log.Info("C5 is already running");
					}
					throw new System.InvalidOperationException(
                        @"C5 is already running on current machine, please try again later");
				}
                // Check if C5 is already running in Console mode
				if (Process.GetProcessesByName(C5CONSOLE).Length != 0)
				{
					if (log.IsInfoEnabled)
					{
						log.Info("C5 is already running");
					}
					throw new System.InvalidOperationException(
                        @"C5 is already running on current machine, please try again later");
				}
			}
			#endregion

			try
			{
				if (log.IsInfoEnabled)
				{
					log.Info("\r\n Executing SelectQuery: \r\n" + selectQuery);
				}

				#region Nullifying output data file and validating query

                // Validate query. The query is checked for illegal commands that might obstruct/change the context of the app, such as 
                // C5 shutdown (LOGOUT), XDEL (delete file) etc. An exception is thrown if the validation fails.
				if (!ValidateQuery(ref selectQuery))
				{
					throw new Exception("Select query could not be validated, check the syntax");
				}

			    // Edit query to have output written to a well known location.
				EditQueryString(ref selectQuery);

                // Prepare connection, start c5 shutdown process, prepare c5 startinfo (arguments, script directory etc.) for the C5 exec script
				PrepareConnection(selectQuery, accountingName);

                // Remove existing data file
				FileInfo outputFileInfo = new FileInfo(datafileFullName);
				if (outputFileInfo.Exists)
				{
					outputFileInfo.Delete();
				}
				#endregion
								
                // Start the C5 process!
				if (log.IsInfoEnabled)
				{
					log.Info(@"Starting C5 Process");
				}
				Process c5Process = Process.Start(c5StartInfo);
				if (log.IsInfoEnabled)
				{
					log.Info(@"Process has been started and script is being executed.");
				}
				
				#region Wait for C5 to finish executing script/query

				#region Configure DataFile for, showing output size etc.

				long oldSize = 0;
				
				// Timer set before entering loop, just for measuring the 
				// total bytes / seconds.
				DateTime timeStarted = DateTime.Now;

				// Make sure to wait if not too much pause has been done between writings to the output file
				c5Process.WaitForExit(c5ExecutionTimeout);
				while (! c5Process.HasExited) 
				{
				    outputFileInfo.Refresh();

				    // Quit loop if no inputfile exits or if the same number of bytes within the time
				    // of the execution timeout has been written to the output file.
				    if (!outputFileInfo.Exists || outputFileInfo.Length == oldSize)
				    {
				        break;
				    }

				    oldSize = outputFileInfo.Length;

				    // Log the progress, in means of size @ bytes/s
				    TimeSpan timeElapsed = DateTime.Now.Subtract(timeStarted);
				    double bytesPerSecond = outputFileInfo.Length /
				                          (timeElapsed.TotalSeconds > 0.00001 ? timeElapsed.TotalSeconds : -1);
				    if (log.IsInfoEnabled)
				    {
				        log.Info("Outputfile is being written at " + Math.Round(bytesPerSecond, 0).ToString() +
				                 " bytes/second" + " (average over the last " + timeElapsed.TotalSeconds + " seconds).");
				    }
				    
				    // Continue to wait for the process for exit
				    c5Process.WaitForExit(c5ExecutionTimeout);
				}
				#endregion

                // Process hasn't exited, something must have gone wrong here, as output file exits,
                // however no data has been written for at least the execution timeout to the file
				if (!c5Process.HasExited) 
				{
				    string errorText = string.Empty;

                    outputFileInfo.Refresh();
				    if (outputFileInfo.Exists)
				    {
                        errorText = "Timeout occured during C5 execution of XAL script...\r\n";
                        errorText += "Part of the output file was generated.\r\n";
                        errorText += "Try to tweak the timeout setting(c5ExcecutionTimeout) in config file, large c5 data file generation can be time consuming!";
				    }
					else if(!outputFileInfo.Exists)
					{
                        errorText = "Timeout occured during C5 execution of XAL script...\r\n";
                        errorText += "No output file was generated. This is probably due to a script error or\r\n";
						errorText += "this might be due to a long running data generation process \r\n";
						errorText += "Try to tweak the timeout setting and set the deleteOutputfile option in config to true, large c5 data file generation can be time consuming!";
					}
					else
					{
                        errorText = "An error occured during C5 execution of XAL script...\r\n";
                        errorText += "No output file was generated. C5 was unable to process script\r\n";
					}
					
					if(log.IsErrorEnabled)
					{
						log.Error(errorText);
					}
				    if (log.IsErrorEnabled)
				    {
				        log.Error("Killing the C5 process we started....");
				    }

				    // Kill process and wait for exit to happen
				    c5Process.Kill();
				    c5Process.WaitForExit();
				    c5Process.Close();

				    if (Process.GetProcessesByName(C5GUI).Length != 0 || 
				        Process.GetProcessesByName(C5CONSOLE).Length != 0)
				    {
				        if (c5IsMultipleUsersLicense)
				        {
				            if (log.IsErrorEnabled)
				            {
				                log.Error("An instance of C5 is already running, are you sure that C5 has multiple users license");
				            }
				        }
				        else
				        {
				            if (log.IsErrorEnabled)
				            {
				                log.Error("An instance of C5 is already running");
				            }
				        }
				    }
				    throw new Exception(errorText + "\r\nplease check log file for further information.");
				}
				c5Process.Close();
				if (log.IsInfoEnabled)
				{
					log.Info(@"Exits C5 Process");
				}
				if (log.IsInfoEnabled)
				{
					log.Info(@"Executing SelectQuery done!!");
				}
				#endregion
				
				#region Converting text file to serialized dataset or return DataSet with data
				
				if (log.IsInfoEnabled)
				{
					string info = @"Preparing data!! " + "\r\n";
					info += @"Determine size of the c5 data text file and whether to return " + "\r\n";
					info += @"a DataSet or to serialize the data file to a DataSet on disk " + "\r\n";
					info += @"and return information about this file";
					log.Info(info);
				}

				FileInfo tmpDataFileInfo = new FileInfo(datafileFullName);
				
				// No data file result, return!
				if (!tmpDataFileInfo.Exists)
				{
					if (log.IsInfoEnabled)
					{
						log.Info(@"No c5 data text file was generated, returning no data!!");
					}		
				}
				// If the c5 output data text file size is below the threshold specified
				// in the configuration file, then the data text file content gets loaded into
				// memory without having to deserialize a serialized dataset
				else if ((tmpDataFileInfo.Length / 1024) < c5FileSizeThreshold)
				{
					if (log.IsInfoEnabled)
					{
						log.Info(@"C5 data file size: " +
						         (tmpDataFileInfo.Length/1024) +
						         @"KB");
					}
					if (log.IsInfoEnabled)
					{
						log.Info(@"Specified C5 data file size threshold: " 
						         + c5FileSizeThreshold + @"KB");
					}
					if (log.IsInfoEnabled)
					{
						log.Info(
							@"C5 data file size is less than the specified size threshold, Filling in memory DataSet with data!!");
					}
					returnDataInfo = new ReturnDataInfo();

				    if(!new FileInfo(datafileFullName).Exists)
				    {
				        // No data file, return no data!
				        returnDataInfo.dataSet = null;
				    }
				    else
				    {
    					//Create DataSet
    					returnDataInfo.dataSet = new DataSet(DATASETNAME);

    					//Create DataTable and filll with data
    					TableHelper tableHelper = new 
    						TableHelper(datafileFullName, TABLENAME);
    
    					//Add table to dataset
    					returnDataInfo.dataSet.Tables.Add(tableHelper.Table);
				    }
				}
				// Else we have to process the file size converting it into a serialized DataSet.
				// The reason for doing this is that large c5 data output files sizes can potentially
				// be huge and therefore loading all the data file into memory might cause 
				// memory issues. The solution to this is to deserialize a serialized version
				// of the DataSet
				else
				{
					if (log.IsInfoEnabled)
					{
						log.Info(@"C5 data file size: " +
						         (tmpDataFileInfo.Length/1024) +
						         @"KB");
					}
					if (log.IsInfoEnabled)
					{
						log.Info(@"Specified C5 data file size threshold: "
						         + c5FileSizeThreshold + @"KB");
					}
					if (log.IsInfoEnabled)
					{
						log.Info(@"C5 data file size is greater than the specified size threshold. " +
							@"Converting c5 delimited data file to serialized DataSet");
					}

					TextDataFileToSerializedDataSetHelper c5OutputFileToSerializedFileConverter =
						new TextDataFileToSerializedDataSetHelper();

                    c5OutputFileToSerializedFileConverter.Convert(
                            tmpDataFileInfo.FullName,
                            serializedDataSetFile,
                            TableHelper.Splitter,
                            TableHelper.EndpointPlingPair);

					if (log.IsInfoEnabled)
					{
						log.Info(@"Conversion done successfully");
					}
					if (log.IsInfoEnabled)
					{
						log.Info(@"Serialized DataSet file name: " + serializedDataSetFile);
					}
					if (log.IsInfoEnabled)
					{
                        log.Info(@"Serialized DataSet file size: " + (new FileInfo(serializedDataSetFile).Length / 1024) + @"KB");
					}
					returnDataInfo = new ReturnDataInfo();
					returnDataInfo.serializedDataSetFile = serializedDataSetFile;
				}
				#endregion

                #region Clean up
				//Post Handling
				if (log.IsInfoEnabled)
				{
					log.Info(@"Doing Clean up");
				}
				// Post script execution cleanup, delete xal scripts and outputfile as per configuration settings
				Cleanup();
				if (log.IsInfoEnabled)
				{
					log.Info(@"Executing SelectQuery done!!");
				}
                #endregion

				//Return DataSet to user
				return returnDataInfo;
			}
			catch (Exception e)
			{
				if (log.IsErrorEnabled)
				{
					log.Error(@"Throwing Exception: " + e.Message, e);
				}
				throw e;
			}
		}
		
		private void Cleanup()
		{
			if (log.IsInfoEnabled)
			{
				log.Info(@"Doing Post-script Execution cleanup");
			}
			FileInfo tmpFileInfo = null;
			
			#region Clean up C5 scripts
			// Delete the temporary C5 scripts if configured
			if (deleteScripts)
			{
				if (log.IsInfoEnabled)
				{
					log.Info(@"Deleting: " + xalQueryFileFullName);
				}
				tmpFileInfo = new FileInfo(xalQueryFileFullName);
				if (tmpFileInfo.Exists)
				{
					try
					{
						tmpFileInfo.Delete();
					}
					catch (Exception e)
					{
						if (log.IsErrorEnabled)
						{
							log.Error(@"Throwing Exception", e);
						}
						throw e;
					}
				}
			}
			#endregion
			
			#region Clean up C5 output data file
			// Delete the c5 output data file if configured
			if (deleteOutputFile)
			{
				if (log.IsInfoEnabled)
				{
					log.Info(@"Deleting: " + datafileFullName);
				}
				tmpFileInfo = new FileInfo(datafileFullName);
				if (tmpFileInfo.Exists)
				{
					try
					{
						tmpFileInfo.Delete();
					}
					catch (Exception e)
					{
						if (log.IsErrorEnabled)
						{
							log.Error(@"Throwing Exception", e);
						}
						throw e;
					}
				}
			}
			#endregion

			if (log.IsInfoEnabled)
			{
				log.Info(@"Doing Post-script Execution cleanup done!!");
			}
		}
		
		private void EditQueryString(ref string selectQuery)
		{
			if (log.IsInfoEnabled)
			{
				log.Info(@"Rewriting SelectQuery");
			}
			
			// Replace the outputfile, ignore case, match multiline (when starting with 'WRITE' do a
			// find and replace operation)
			RegexOptions rgxOption = 
				RegexOptions.IgnoreCase | RegexOptions.Multiline;
			Regex rgx = 
				new Regex(@"WRITE \"".+""", rgxOption);

            // First escape the backslashes in dir path
            string replaceWith = @"WRITE """ + XALOutputDir.Replace(@"\", @"\\") + @"\\" + @"Output.txt""";
			string editedSelectQuery = 
				rgx.Replace(selectQuery, replaceWith);
			if (rgx.Matches(selectQuery).Count == 0)
			{
				string err = @"Illegal script, no WRITE statement found in XAL-script. Unable to rewrite script";
				if (log.IsErrorEnabled)
				{
					log.Error(err);
				}
				throw new Exception(err);
			}
			// Check if query script has been rewritten as write statement, if not give notice!
			if (editedSelectQuery == selectQuery && log.IsInfoEnabled)
			{
				string editErrorText = @"Query Script might be invalid, check if double quotations is missing around the output file";
				log.Info(editErrorText);
			}
			
			if (c5shutdown)
			{
				if (log.IsInfoEnabled)
				{
					log.Info(@"Extends script with PostScript C5 Shutdown Procedure");
				}
				// Set C5 shutdown from config option. If set in the config, then add a
				// LOGOUT command at the end of the script. This is required as Process.Kill()
				// doesn't actually shutdown C5 sometimes (if it is waiting on a certain event
				// to happen during execution).
				editedSelectQuery += "\r\nPROCESS 24 'xal=LOGOUT'";
			}


			if (log.IsInfoEnabled)
			{
				string scriptInfo = "\r\n********Input script********\r\n" +
					selectQuery + "*****************************";
				scriptInfo += "\r\n********Edited script********\r\n" +
					editedSelectQuery + "\r\n*****************************";
				log.Info(scriptInfo);
			}

			selectQuery = editedSelectQuery;
			if (log.IsInfoEnabled)
			{
				log.Info(@"Rewriting SelectQuery done!");	
			}
		}
		
		/// <summary>
		/// Validates a query against definitions in the config file
		/// </summary>
		private bool ValidateQuery(ref string selectQuery)
		{
			if (log.IsInfoEnabled)
			{
				log.Info(@"Validating SelectQuery");
			}
			// Validate query, ignore case and match multiline
			// Make sure the term is a regular expression

			string err;
			if ((queryValidationStr == null))
			{
				err = @"Could not read validation string from config";
				throw new Exception(err);
			}
			RegexOptions rgxOption = 
				RegexOptions.IgnoreCase | RegexOptions.Multiline;
			Regex rgx =
				new Regex(queryValidationStr.Replace("quot;", "\""), rgxOption);
			MatchCollection matches = rgx.Matches(selectQuery);
			bool commandFoundErr = false;
			for (int index = 0; index != matches.Count; index++)
			{
				commandFoundErr = true;
				if (log.IsErrorEnabled)
				{
					log.Error(@"Statement not allowed in XAL-script: " + matches[index].Value);
				}
			}
			if (commandFoundErr)
			{
				err = @"Illegal statements in XAL-script";
				throw new Exception(err);
			}
			if (log.IsInfoEnabled)
			{
				log.Info(@"Validating SelectQuery done!");
			}
			return true;
		}
		
		private void PrepareConnection(string selectQuery, string accountingName)
		{
			if (log.IsInfoEnabled)
			{
				log.Info(@"Preparing Connection");
			}

			#region Check if c5 executable exists
			string c5executableFull = Path.Combine(c5InstallDir, executable);
			if (!new FileInfo(c5executableFull).Exists)
			{
				string err = @"Could not find Navision C5 Executable: " + c5executableFull;
				if (log.IsErrorEnabled)
				{
					log.Error(@"Throwing Exception: " + err);
				}

				throw new System.InvalidOperationException(err);
			}
			#endregion
			
			#region Shutdown C5 in case Force C5 prior shutdown is set

                // Only shutdown C5 if it's true and if multiple user's license has not been configured!
			if ((c5PreShutdown) && !c5IsMultipleUsersLicense)
			{
				C5ShutDown();
			}
			#endregion
			
			#region Create XAL script directory

			// Create XAL Scripts dir if it does not exists
			DirectoryInfo XALScriptDirInfo = new DirectoryInfo(XALScriptDir);
			if (! XALScriptDirInfo.Exists)
			{
				if (log.IsInfoEnabled)
				{
					log.Info(@"Creating XAL-script directory: " + XALScriptDir);
				}
				XALScriptDirInfo.Create();
			}
			#endregion
			
			#region Create XAL script file

			// Create the XAL Script file
			FileInfo xalQueryFileInfo = new FileInfo(xalQueryFileFullName);
			using (StreamWriter writer = new StreamWriter(xalQueryFileInfo.FullName, false, Encoding.Default))
			{
				if (log.IsInfoEnabled)
				{
					string info =
						@"Writing XAL-script to XAL-script directory: " + xalQueryFileInfo.FullName;
					log.Info(info);
				}
				writer.Write(selectQuery);
				writer.Flush();
				writer.Close();
			}
			#endregion
			
			#region Setup C5 process start info

			if (log.IsInfoEnabled)
			{
				log.Info(@"Preparing Script execution");
			}
			c5StartInfo = new ProcessStartInfo(c5executableFull);
			c5StartInfo.UseShellExecute = false;

            // The script is passed relative to the C5 working directory
            string dir = @"./" + this.XALScriptDir.Substring(this.XALScriptDir.LastIndexOf(@"\") + 1);
            c5StartInfo.Arguments = "-A" + dir + "/SelectQuery.xal";

            // C5 is executed with a -U<user> parameter if a user is configured
            if (runAsUser != "")
            {
                c5StartInfo.Arguments += @" -U" + runAsUser;
            }

			#region C5 ACCOUNTING NAME

			if (String.IsNullOrEmpty(accountingName))
			{
				string errortxt =
					@"No default accounting name specified in configuration file";
				if(log.IsErrorEnabled)
				{
					log.Error(errortxt);
				}
				throw new InvalidOperationException(errortxt);
			}
			c5StartInfo.Arguments += @" -F" + QuoteArgument(accountingName);
			#endregion

			c5StartInfo.WorkingDirectory = c5InstallDir;

			if (log.IsInfoEnabled)
			{
				log.Info(@"Setting C5 Script Execution Arguments: " + c5StartInfo.Arguments);
				log.Info(@"Setting C5 Script Execution WorkingDir: " + c5StartInfo.WorkingDirectory);
			}
			#endregion	
			
			if (log.IsInfoEnabled)
			{
				log.Info(@"Preparing Connection done!!");
			}
		}
		
		/// <summary>
		/// Quotes a command line argument value so that it is passed as a single argument.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '\r', '\n', '\v', '"' }) < 0)
			{
				return value;
			}
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// If C5W32/C5W32C is running then kill it.
		/// </summary>
		private void C5ShutDown()
		{
			if (log.IsInfoEnabled)
			{
				log.Info(@"Shutting down C5 prior to executing script");
			}

			// Check if C5 is already running
			Process[] c5Processes = null;
			if (Process.GetProcessesByName(C5GUI).Length != 0)
			{
				c5Processes = Process.GetProcessesByName(C5GUI);
			}
			if (Process.GetProcessesByName(C5CONSOLE).Length != 0)
			{
				c5Processes = (c5Processes ?? new Process[0]).Concat(Process.GetProcessesByName(C5CONSOLE)).ToArray();
			}
			if (c5Processes != null)
			{
				for (int index = 0; index < c5Processes.GetLength(0); index++)
				{
					// Kill the processes
					if (log.IsInfoEnabled)
					{
						log.Info(@"Running C5 process found with id: " + c5Processes[index].Id + @" ,shutting down process");
					}
					c5Processes[index].Kill();
				}
			}
			if (log.IsInfoEnabled)
			{
				log.Info(@"Shutting down C5 prior to executing script done!!");
			}
		}
		
		
		/// <summary>
		/// Reads a key from an xml configuration file section
		/// </summary>
		private string ReadConfigValue(string configSection, string key)
		{
			string data = null;
			
			try
			{
                // Read config file value
				data = ((NameValueCollection) ConfigurationManager.GetSection(configSection))[key];
			}
			catch (Exception e)
			{
				if (log.IsErrorEnabled)
				{
					log.Error(@"Throwing Exception: " + e.Message, e);
				}	
				throw e;
			}
			
			// If data read is null, then something went wrong in the config file
			if (data == null)
			{
				string err = @"Error reading Config Section: " + configSection +
					@" Key: " + key;
				if (log.IsErrorEnabled)
				{
					log.Error(@"Throwing Exception: " + err);
				}
					throw new System.Exception(err);
			}
            // Return value read
			return data;
		}
	}
}
