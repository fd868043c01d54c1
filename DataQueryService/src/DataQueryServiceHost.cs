/*
 * Runs the query service as a Windows service. Main attaches process-wide handlers for unhandled
 * exceptions and process exit, builds the single host and passes it to ServiceBase.Run. The
 * constructor creates the SOAP service and a ConfigurationManager, which reads the settings and
 * attaches itself to the service. OnStart then calls Run on the static host, which registers the
 * service with the WSE SoapReceivers at the endpoint built from configuration; if registration
 * fails, the service stops itself. OnStop clears every receiver.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using log4net;
using System.IO;
using Microsoft.Web.Services3.Messaging;

namespace DataQueryService {
    /// <summary>The DataQueryService host class</summary>
    public class DataQueryServiceHost : ServiceBase {
        /// <summary>
        /// The SOAP service that Run registers with SoapReceivers; it receives its
        /// ConfigurationManager in the constructor.
        /// </summary>
        private DataQuerySoapService service;
        private ConfigurationManager configMan;
        private static readonly log4net.ILog log = LogHelper.BrabenoLog.Instance.Log("DataQueryServiceHost");

        /// <summary>
        /// Set by Main before ServiceBase.Run, and OnStart calls Run through it, so it must be
        /// assigned before the service starts.
        /// </summary>
        private static DataQueryServiceHost host;

        /// <summary>Constructor of the DataQueryServiceHost</summary>
        public DataQueryServiceHost() {
            if (log.IsInfoEnabled) {
                log.Info("Creating DataQueryService Host");
            }

            try{
                InitializeComponent();
                service = new DataQuerySoapService();
                // The ConfigurationManager constructor throws when settings or endpoint nodes are
                // missing. The failure is logged and thrown again, so Main catches it and
                // ServiceBase.Run is never reached.
                configMan = new ConfigurationManager();
                configMan.ConfigureService(service);

            } catch (Exception e) {
                if (log.IsErrorEnabled) {
                    log.Error("Error creating Service Host", e);
                }

                throw e;
            }

            if (log.IsDebugEnabled) {
                log.Debug("Creating DataQueryService Host done..");
            }
        }

        private void Run() {
            if (log.IsDebugEnabled) {
                log.Debug("Starting Service");
            }

            if (log.IsDebugEnabled) {
                log.Debug("Adding Service to Receivers collection " + service.GetType().FullName);
            }

            // Adding the service to the Reveivers of Web Service Extensions (WSE) hence creating the service.
            try {
                // The endpoint uses Via alone when Address is empty, otherwise Address with Via as
                // the transport address.
                SoapReceivers.Add(configMan.CreateEndPointReference(), service);
            } catch (Exception ex) {
                
                // Walks the InnerException chain for the first SocketException; networkEx ends
                // null if there is none. For example, a wrapper whose inner exception is a
                // SocketException logs the inner one and then the wrapper.
                Exception networkEx = ex;
                for (; networkEx != null; networkEx = networkEx.InnerException) {
                    if (networkEx is System.Net.Sockets.SocketException) {
                        break;
                    }
                }

                if (networkEx != null) {
                    if (log.IsFatalEnabled) { log.Fatal("Service Stopped due to network errror: " + networkEx.ToString()); }
                    if (!networkEx.Equals(ex))
                        if (log.IsFatalEnabled)
                    { log.Fatal("First exception: " + ex.ToString()); }
                } else {
                    if (log.IsFatalEnabled) { log.Fatal("First exception: " + ex.ToString()); }
                }


                // Stop runs OnStop, which clears the receivers, and the service ends instead of
                // running without a listener.
                this.Stop();
                return;
            }

            if (log.IsDebugEnabled) {
                log.Debug("Listening for messages at Address: " + configMan.Address + " via: " + configMan.Via);
            }

            Console.WriteLine("Listening for messages at " + configMan.Address + " via: " + configMan.Via);

            if (log.IsInfoEnabled) {
                log.Info("Service is running");
            }
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.CanShutdown = true;
            this.ServiceName = "DataQueryService";
        }
        #endregion

        #region Main Service Methods
        /// <summary>Itialize the DataQueryService.</summary>
        private static void Main() {
            // The handlers are attached first, so failures anywhere later in the process still
            // leave a file in the base directory.
            try {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

                host = new DataQueryServiceHost();
                ServiceBase[] ServicesToRun = new ServiceBase[] { host };

                // Blocks while the service runs and returns once it has stopped.
                ServiceBase.Run(ServicesToRun);

            } catch (Exception e) {
                // Startup errors are only logged, and Main then returns normally.
                if (log.IsErrorEnabled) {
                    log.Error("An error ocurred during application start up, please consult admin", e);
                }
            }
        }

        /// <summary>
        /// Overwrites ProcessExit.txt on each exit, so the file only describes the last exit.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e) {
            FileInfo exitFile = new FileInfo(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "ProcessExit.txt"));

            using (StreamWriter sw = new StreamWriter(exitFile.FullName)) {
                sw.WriteLine("Process exits!");
                if (sender == null)
                    sw.WriteLine("sender is null");
                else sw.WriteLine(sender.ToString());
                
                if (e != null)
                    sw.WriteLine("EventArgs were: " + e.ToString());
                sw.Close();
            }
        }

        /// <summary>CurerentDomain event handler, used for debugging reasons</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // The file is overwritten each time, so only the most recent unhandled exception is
            // kept.
            FileInfo unhandled = new FileInfo(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "UnhandledException.txt"));

            using (StreamWriter sw = new StreamWriter(unhandled.FullName)) {
               sw.Write(e.ExceptionObject.ToString());
               sw.Close();
            }

        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (log.IsDebugEnabled) {
                log.Debug("Disposing DataQueryServiceHost.");
            }

            if (disposing && components != null) {
                components.Dispose();
            }
            
            base.Dispose(disposing);
        }

        /// <summary>Overrides System.ServiceProcess.ServiceBase.OnStart(string[] args)</summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args) {
            try {
                // Exceptions from Run are logged and swallowed, so the service control manager
                // still sees a successful start.
                host.Run();

            } catch (Exception e) {
                if (log.IsFatalEnabled) {
                    log.Fatal("Trowing exception", e);
                }
            }
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop() {
            // Removes every registered receiver, the service included; the Stop call in Run also
            // leads here.
            SoapReceivers.Clear();
        }
        #endregion
    }
}
