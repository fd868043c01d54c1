// Stand-in for ApplicationMaintainer, the separate program that stops, updates and restarts the
// service (-C <command> -A <application type> -P <pid> -N <service name> -D <delay> [-U <folder>]).
// It restarts nothing: it appends the command line it gets to AppMaintainerLog.txt in its own
// folder, which BRABENOServices.GetApplicationMaintainerLog reads back.
using System;
using System.IO;

namespace ApplicationMaintainer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] quoted = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                quoted[i] = args[i].IndexOf(' ') < 0 && args[i].Length > 0 ? args[i] : "\"" + args[i] + "\"";
            }
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppMaintainerLog.txt"),
                string.Join(" ", quoted) + Environment.NewLine);
        }
    }
}
