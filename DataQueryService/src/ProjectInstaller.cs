using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DataQueryService.Installer;

namespace DataQueryService {
    /// <summary>The BRABENO project installer</summary>
   [RunInstaller(true)]
   public class ProjectInstaller : System.Configuration.Install.Installer
   {

        private ServiceProcessInstaller DataQueryServiceProcessInstaller;
        private ServiceInstaller DataQueryServiceInstaller;
        private readonly string _version;

        /// <summary>Constructor of the BRABENO Project Installer</summary>
      public ProjectInstaller()
        {
        Version v = Assembly.GetAssembly(typeof(DataQueryService.DataQueryServiceHost)).GetName().Version;
        _version = v.Major + "." + v.Minor;

        // This call is required by the Designer.
        InitializeComponent();

         DataQueryServiceInstaller.DisplayName = DataQueryServiceInstaller.DisplayName + " " + _version;
         // The service name carries the version, so versions that differ in major or minor can be
         // installed side by side.
         DataQueryServiceInstaller.ServiceName += _version;
        }

        #region Component Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.DataQueryServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.DataQueryServiceInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // DataQueryServiceProcessInstaller
            // 
            this.DataQueryServiceProcessInstaller.Password = null;
            this.DataQueryServiceProcessInstaller.Username = null;
            // 
            // DataQueryServiceInstaller
            // 
            this.DataQueryServiceInstaller.DisplayName = "DataQueryService";
            this.DataQueryServiceInstaller.ServiceName = "DataQueryService";
            this.DataQueryServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                                                                      this.DataQueryServiceProcessInstaller,
                                                                                      this.DataQueryServiceInstaller});
            this.Committed += new System.Configuration.Install.InstallEventHandler(this.DataQueryServiceInstaller_Committed);

        }

        private void DataQueryServiceInstaller_Committed(object sender, InstallEventArgs e) {
            try {
                string brabenoPath = Assembly.GetExecutingAssembly().Location;
                // The working directory is set to the install folder before the admin tool starts,
                // because the tool may resolve files relative to it.
                System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(brabenoPath));
                Process.Start(Path.GetDirectoryName(brabenoPath)+@"\BRABENOAdmin.exe");
            } catch (Exception ex) {
                EventLog.WriteEntry("DataQueryService", "Trying to start dqsadmin: " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Installs the service and asks the user for the economic system integration
        /// settings and the service credentials, which are written to the configuration.
        /// </summary>
        [STAThread] //needed to do use Windows Forms
        public override void Install(System.Collections.IDictionary stateServer)
        {
           
            // The account is set here and not in the designer code, so the service always installs
            // as LocalSystem.
            this.DataQueryServiceProcessInstaller.Account = ServiceAccount.LocalSystem;

            try {
               
                // Base install errors are logged and thrown again, so a failed registration fails
                // the install before the dialogs run.
                base.Install(stateServer);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "base.Install escaped with: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }

            string targetDir = "";
            // Without an assembly path the target directory stays empty. Mono's installutil sets no
            // Context, so there the files are the ones in the current folder.
            if (Context != null && (!String.IsNullOrEmpty(Context.Parameters["assemblypath"]))) {
                System.IO.FileInfo targetDirInfo = new System.IO.FileInfo(Context.Parameters["assemblypath"]);
                targetDir = targetDirInfo.DirectoryName;
            }

            EconomicSystemIntegrationSelecterDialog systemDialog = null;
            try {
                systemDialog = new EconomicSystemIntegrationSelecterDialog();
                
                systemDialog.startShowDialogInSingleThreadedApartment();
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "EconomicSystemIntegrationSelecterDialog: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
            if (systemDialog != null && systemDialog.AbortInstall) {
                throw new System.Configuration.Install.InstallException("Installationen er afbrudt af bruger: " + "Installation aborted by user");
            }

            XmlConfigManipulator cm = null;
            try {
                cm = new XmlConfigManipulator(targetDir);
                // The C5 access settings are written only when the selection matches this exact
                // string.
                if (systemDialog.SelectedEconomicSystem.Equals("Dynamics C5 Native Database, Microsoft XAL Native Database")) {
                    cm.SetC5AccessSetttings(systemDialog.Filename, systemDialog.Installdir, systemDialog.DatabaseName);
                    if (systemDialog.UseNetworkshare) {
                        cm.SetC5NetworkSettings(systemDialog.NetworkshareName);
                    }
                }
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", string.Format("Configedit on targetdir '{0}': ", targetDir) + ex.ToString(), EventLogEntryType.Error);
                throw;
            }

            PasswordDialog pd = new PasswordDialog();
            pd.ShowDialog();
            if (pd.AbortInstall) {
                throw new System.Configuration.Install.InstallException("Installationen er afbrudt af bruger: " + "Installation aborted by user");
            }

            try {
                cm.SetErrorMailPermission(false);
                cm.SetUserCredentials(pd.dorvetixUsername, pd.dorvetixPassword);
                cm.SetServicename("dorvetix");
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "configedit set: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }

            try {
                // Nothing reaches disk until this call, so the edits above are lost if it fails,
                // and the failure fails the install.
                cm.WriteToDisk();
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "configedit WriteToDisk: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        
        }

        /// <summary>
        /// Rolls back the installation; errors are written to the event log.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            try {
                // Rollback failures are logged and never rethrown, so the installer always reports
                // success for them.
                base.Rollback(savedState);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "Rollback: " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Uninstalls the service; errors are written to the event log and thrown again.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary stateServer)
        {
            try {
                base.Uninstall(stateServer);
            } catch (Exception ex) {
                System.Diagnostics.EventLog.WriteEntry("DataQueryService", "Uninstall: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }
        #endregion
   }
}
