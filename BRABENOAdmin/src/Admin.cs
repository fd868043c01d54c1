/*
 * Finds the Windows service whose registry ImagePath contains "DataQueryService", then stops it,
 * starts it and polls its status. The static constructor fills shared static state (controller,
 * name, path and the _serviceMonitorCanRun flag), and every public member checks that state before
 * using the controller. The instance constructor reads three timeouts from the application
 * settings. Stop and start each send the service command and then run
 * ServiceController.WaitForStatus on a pool thread through the delegate's BeginInvoke. They poll
 * that wait once a second up to the configured number of seconds and write progress to
 * InfoBoxLogger. Stop falls back to killing processes named DataQueryService.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Configuration;

namespace BRABENOAdmin
{
    public class Admin
    {
        /// <summary>
        /// Shared by all instances; stays null unless the static constructor finds a matching
        /// service.
        /// </summary>
        private static ServiceController _brabenoController;
        private static string _servicename;
        private static string _servicepath;

        /// <summary>
        /// These defaults are replaced in the constructor; each value is in seconds and becomes the
        /// number of one-second polls.
        /// </summary>
        private double _stopServiceWaitTimeoutInSec = 30;
        private double _stopProcessWaitTimeoutInSec = 30;
        private double _startServiceWaitTimeoutInSec = 30;

        public delegate void ServiceMonitorDelegate(string status);
        /// <summary>
        /// Invoked from the monitor's pool thread, not the UI thread, with the status enum's name
        /// such as "Running" or "Stopped".
        /// </summary>
        public static ServiceMonitorDelegate ServiceStatusChanged = null;

        /// <summary>
        /// Volatile because the monitor loop reads it on another thread; it is assigned only in the
        /// static constructor.
        /// </summary>
        private static volatile bool _serviceMonitorCanRun = true;
        /// <summary>
        /// Set true by StopDataQueryservice and false by StartDataQueryService, and read by the
        /// start poll loop so that a stop request can end a pending start wait.
        /// </summary>
        private static volatile bool _breakStartWait = false;
        private delegate void ServiceMonitorInvoker();
        private delegate void WaitForStatus();


        public Admin() 
        {
            // double.Parse throws if a setting is missing or not a number in the current culture's
            // format, so construction fails instead of falling back to 30.
            this._stopServiceWaitTimeoutInSec = double.Parse(ConfigurationManager.AppSettings["StopServiceWaitTimeoutInSec"]);
            this._stopProcessWaitTimeoutInSec = double.Parse(ConfigurationManager.AppSettings["StopProcessWaitTimeoutInSec"]);
            this._startServiceWaitTimeoutInSec = double.Parse(ConfigurationManager.AppSettings["StartServiceWaitTimeoutInSec"]);
        }

        /// <summary>
        /// Runs once per process; if no service image path contains "DataQueryService", or the
        /// services cannot be listed, the monitor stays disabled and the controller stays null.
        /// </summary>
        static Admin()
        {
            // Cleared first, so an exception anywhere below leaves the monitor and both commands
            // disabled.
            _serviceMonitorCanRun = false;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                RegistryKey hklm = Registry.LocalMachine;
                foreach (ServiceController s in services)
                {
                    string fullpath;
                    try
                    {
                        string servicepath = "SYSTEM\\CurrentControlSet\\Services\\" + s.ServiceName;
                        RegistryKey key = hklm.OpenSubKey(servicepath, false);
                        // Expands variables such as %SystemRoot% before matching. A missing key or
                        // ImagePath value causes a null dereference, which the catch turns into a
                        // skip.
                        fullpath = Environment.ExpandEnvironmentVariables(key.GetValue("ImagePath").ToString());
                        key.Close();
                    }
                    catch (Exception)
                    {
                        // A service key that cannot be read or has no ImagePath is skipped.
                        continue;
                    }
                    // Uses a case-sensitive substring test, and the first matching service wins
                    // because of the break.
                    if (fullpath.Contains("DataQueryService"))
                    {
                        _servicepath = fullpath;
                        _servicename = s.ServiceName;
                        _brabenoController = s;
                        _serviceMonitorCanRun = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }            
        }

        public static string CurrentServiceStatus
        {
            get
            {
                // Empty string when no service was found; otherwise the status of the shared
                // controller, which the monitor refreshes each second.
                if (_serviceMonitorCanRun)
                    return _brabenoController.Status.ToString();
                else
                    return "";
            }
        }

        public static void StartServiceMonitor()
        {
            // Returns at once and runs the loop on a pool thread; each call starts one more
            // independent loop.
            new FireAndForgetDelegateWrapper().Invoke(new ServiceMonitorInvoker(ServiceMonitor), new object[0]);
        }

        private static void ServiceMonitor()
        {
            string currentServiceStatus = string.Empty;
            // Runs until _serviceMonitorCanRun is false and reports every second, whether or not
            // the status changed.
            while (_serviceMonitorCanRun)
            {
                Thread.Sleep(1000);
                // ServiceController caches Status until Refresh, so without this the same status
                // would be reported each time.
                _brabenoController.Refresh();
                currentServiceStatus = _brabenoController.Status.ToString();
                if (ServiceStatusChanged == null)
                {
                    InfoBoxLogger.Instance.Log("Servicestatus eventhandler not initialized.");
                }
                else
                { 
                    ServiceStatusChanged(currentServiceStatus); 
                }
            }
        }

        public bool StopDataQueryservice()
        {
            // Set before any check, so a start poll in progress on another thread returns false on
            // its next pass.
            _breakStartWait = true;
            try
            {
                if (!_serviceMonitorCanRun || _brabenoController == null)
                {
                    InfoBoxLogger.Instance.Log("Servicenavn ikke fundet i registreringsdatabase.");
                    return false;
                }
                _brabenoController.Refresh();
                if (_brabenoController.Status == ServiceControllerStatus.Stopped)
                {
                    InfoBoxLogger.Instance.Log("DataQueryServicen er allerede stoppet.");
                    return true;
                }

                // A service that does not accept stop requests in its current state is handled by
                // killing its process directly.
                if (!_brabenoController.CanStop)
                {
                    return this.KillProcess("DataQueryService");
                }

                try
                {
                    // Throws InvalidOperationException if the stop command fails; that case
                    // returns false without logging.
                    _brabenoController.Stop();
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                InfoBoxLogger.Instance.Log("Stopper DataQueryService.");

                // WaitForStatus with no timeout can block indefinitely, so it runs asynchronously
                // and the loop below bounds the wait.
                WaitForStatus wfs = new WaitForStatus(() => _brabenoController.WaitForStatus(ServiceControllerStatus.Stopped));

                IAsyncResult res = wfs.BeginInvoke(null, null);
                // With a timeout of 30 this makes up to 30 checks about a second apart and prints
                // one "*" per miss. Convert.ToInt32 rounds, so a value of 0 skips the loop and
                // goes straight to the kill fallback.
                for (int i = Convert.ToInt32(this._stopServiceWaitTimeoutInSec); i > 0; i--)
                {
                    // Success requires both the Stopped status and that no DataQueryService
                    // process is left.
                    if (res.IsCompleted && !this.ProcessExists("DataQueryService"))
                    {
                        InfoBoxLogger.Instance.Log("");
                        InfoBoxLogger.Instance.Log("DataQueryServicen blev stoppet.");
                        InfoBoxLogger.Instance.Log("Handlingen udført.");
                        // The wait has already completed, so EndInvoke returns at once; it
                        // rethrows any exception the wait raised, which the outer catch would log.
                        wfs.EndInvoke(res);
                        return true;
                    }
                    Thread.Sleep(1000);
                    InfoBoxLogger.Instance.LogNoNewline("*");
                }
                InfoBoxLogger.Instance.Log("");

                // try harder to shutdown the service
                if (this.KillProcess("DataQueryService"))
                {
                    InfoBoxLogger.Instance.Log("Handlingen udført.");
                    return true;
                }
                else
                {
                    InfoBoxLogger.Instance.Log("Det lykkedes ikke at udføre handlingen.");
                    return false;
                }
            }
            catch (Exception e)
            {
                InfoBoxLogger.Instance.Log(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Matches the process name without its ".exe" extension on the local machine.
        /// </summary>
        private bool ProcessExists(string processName)
        {
            if (Process.GetProcessesByName(processName).Length == 0)
                return false;
            else
                return true;
        }

        private bool KillProcess(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);
            if (procs.Length == 0)
            {
                InfoBoxLogger.Instance.Log("Processen ikke fundet. Servicen ér højest sansynligt stoppet i mellemtiden.");
                // No running process is treated as success, because the service has presumably
                // stopped by itself.
                return true;
            }

            foreach (Process proc in procs)
            {
                try
                {
                    // Logs the id before Kill. Any exception for one process is logged and the
                    // loop moves on to the next.
                    InfoBoxLogger.Instance.LogNoNewline("Procesid: " + proc.Id);
                    proc.Kill();
                    // Converts seconds to milliseconds (30 gives 30000). The returned bool is not
                    // checked here; the recount below decides the result.
                    proc.WaitForExit(Convert.ToInt32(TimeSpan.FromSeconds(this._stopProcessWaitTimeoutInSec).TotalMilliseconds));
                    InfoBoxLogger.Instance.LogNoNewline(" .. er afsluttet..");
                    InfoBoxLogger.Instance.Log("");
                }
                catch (Exception e)
                {
                    InfoBoxLogger.Instance.Log(e.ToString());
                }
            }

            // A fresh lookup decides success, so a process that survived Kill makes this return
            // false.
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                InfoBoxLogger.Instance.Log("Alle Processer er afsluttet.");
                return true;
            }

            InfoBoxLogger.Instance.Log("Det var ikke muligt at stoppe DataQueryServicen.");
            InfoBoxLogger.Instance.Log("Kontakt venligst CymeRel.");

            return false;
        }

        public bool StartDataQueryService()
        {
            // Reset so that an earlier stop request does not abort this start.
            _breakStartWait = false;
            try
            {
                if (!_serviceMonitorCanRun || _brabenoController == null)
                {
                    InfoBoxLogger.Instance.Log("Servicenavn ikke fundet i registreringsdatabase.");
                    return false;
                }
                // An already running service counts as success, with a hint to stop it first.
                if (_brabenoController.Status == ServiceControllerStatus.Running)
                {
                    InfoBoxLogger.Instance.Log("DataQueryServicen kører allerede. Vær venligt at stoppe den først.");
                    return true;
                }
                // Any pending or paused state returns false, because Start is only tried from
                // Stopped.
                if (_brabenoController.Status != ServiceControllerStatus.Stopped)
                {
                    InfoBoxLogger.Instance.Log("DataQueryServicen kan ikke startes nu. Prøv igen om et øjeblik.");
                    return false;
                }
                try
                {
                    _brabenoController.Start();
                }
                catch (InvalidOperationException e)
                {
                    // Logs the exception message and, when present, the inner exception's message,
                    // each on its own line.
                    InfoBoxLogger.Instance.Log("DataQueryServicen kan ikke startes..\r\n" + e.Message +
                        ((e.InnerException != null) ? ("\r\n" + e.InnerException.Message) : ""));
                    return false;
                }

                InfoBoxLogger.Instance.Log("Starter DataQueryService.");
                

                // Same bounded asynchronous wait as in stop, here for Running.
                WaitForStatus wfs = new WaitForStatus(()=>_brabenoController.WaitForStatus(ServiceControllerStatus.Running));
                IAsyncResult res = wfs.BeginInvoke(null,null);

                for (int i = Convert.ToInt32(this._startServiceWaitTimeoutInSec); i > 0; i--)
                {
                    // Success requires the Running status and a live DataQueryService process.
                    if (res.IsCompleted && this.ProcessExists("DataQueryService"))
                    {
                        InfoBoxLogger.Instance.Log("");
                        InfoBoxLogger.Instance.Log("DataQueryServicen blev startet.");
                        InfoBoxLogger.Instance.Log("Handlingen udført.");
                        wfs.EndInvoke(res);
                        return true;
                    }
                    // Running was reached but no process exists, so the loop stops and the timeout
                    // messages are logged.
                    if (res.IsCompleted && !this.ProcessExists("DataQueryService"))
                    {
                        wfs.EndInvoke(res);
                        break;
                    }
                    // Checked once per second, so a stop request ends this wait within about a
                    // second.
                    if (_breakStartWait)
                    {
                        // EndInvoke blocks until WaitForStatus returns, so it is called only once the
                        // wait is over; a stop request does not wait for Running.
                        if (res.IsCompleted)
                            wfs.EndInvoke(res);
                        return false;
                    }
                    Thread.Sleep(1000);
                    InfoBoxLogger.Instance.LogNoNewline("*");
                }
                // Reached on timeout or after the break above; both cases return false.
                InfoBoxLogger.Instance.Log("");
                InfoBoxLogger.Instance.Log("Det lykkedes ikke at starte DataQueryServicen i første forsøg. Handlingen timede ud.");
                InfoBoxLogger.Instance.Log("Det ser ud til at DataQueryServicen har problemer med at starte.");
            }
            catch (Exception e)
            {
                // Any other exception is logged in full and the method returns false.
                InfoBoxLogger.Instance.Log(e.ToString());
            }
            return false;
        } 
    }
}
