// Example host for the Redirector, the shortest program that does the host's part: it configures
// remoting from RedirectorHost.exe.config (a tcp channel on a loopback port whose server
// providers are the security provider and the binary formatter, and Redirector as a well-known
// singleton at Redirector.rem) and then waits.
using System;
using System.Runtime.Remoting;
using System.Threading;

namespace RedirectorHost
{
    public static class Program
    {
        public static void Main()
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            Console.WriteLine("Redirector is listening.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
