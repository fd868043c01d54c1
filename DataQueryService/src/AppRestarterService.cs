using System;
using System.Diagnostics;
using System.Threading;

namespace DataQueryService {
    /// <summary>
    /// The AppRestarterService class.
    /// </summary>
    public class AppRestarterService {
        
        /// <summary>
        /// Method for restarting the service.
        /// </summary>
        /// <param name="command">command tobe executed after restaring</param>
        /// <param name="applicationType">type of application (Service/UI)</param>
        /// <param name="delay">delay in milliseconds between the termination of the application and execution of the command</param>
        public static void Restart(string command, string applicationType, int delay) {
           
            // The maintainer process receives this process's id and name so it can wait for this
            // process to end before running the command after the delay.
            Process proc = Process.GetCurrentProcess();
            // No space follows "-C", so the command is appended directly to the flag, while every
            // other flag is separated from its value by a space.
            string args =
                "-C" + command + " " +    // COMMAND TO BE EXECUTED WHEN BRABENO HAS BEEN TERMINATED
                "-A " + applicationType + " " + // TYPE OF APPLICATION TO START (SERVICE, UI, TRAYICON ETC)
                "-P " + proc.Id + " " +     // PROCESS ID
                "-N " + proc.ProcessName + " " + // PROCESS NAME
                "-D " + delay; // TIME IN MILLISECONDS
                
            // The executable is expected next to this assembly, in the application base directory.
            Process.Start(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplicationMaintainer.exe"), args);

            // Sleep for 3 seconds to give ApplicationMaintainer a chance to anchor.
            Thread.Sleep(3000);            
        }
    }
}
