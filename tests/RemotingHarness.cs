using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using KnownRemObjects;
using RemotingRedirectionProvider;
using Xunit;

/// <summary>
/// The example Redirector host, started as its own process from its shipped configuration.
/// </summary>
public class RedirectorHostFixture : IDisposable
{
    public const string Url = "tcp://127.0.0.1:9100/Redirector.rem";
    private Process host;

    public RedirectorHostFixture()
    {
        Start();
    }

    /// <summary>
    /// Starts the host from the test's build folder, or from a folder that holds a copy of it.
    /// </summary>
    public void Start(string folder = null)
    {
        host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, "RedirectorHost.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        Assert.Equal("Redirector is listening.", host.StandardOutput.ReadLine());
        // The first call creates the Redirector; its threads keep the principal of that caller.
        using (RemotingProcess client = new RemotingProcess("client", "client_secret"))
        {
            client.Run(() => Agent.Redirector.Ping());
        }
    }

    public void Dispose()
    {
        if (!host.HasExited)
        {
            host.Kill();
            host.WaitForExit();
        }
    }
}

[CollectionDefinition("Redirector")]
public class RedirectorCollection : ICollectionFixture<RedirectorHostFixture>
{
}

/// <summary>
/// A process of the redirection tests: an AppDomain with its own remoting configuration, as a
/// listening service, a requestor or a monitor program has it.
/// </summary>
public sealed class RemotingProcess : IDisposable
{
    private readonly AppDomain domain;
    private readonly Agent agent;
    private readonly bool listening;

    public RemotingProcess(string user, string password, bool listening = false, bool otherMac = false)
    {
        string file = Path.Combine(Path.GetTempPath(), "dqs-" + user + "-" + Guid.NewGuid().ToString("N") + ".config");
        File.WriteAllText(file, "<configuration><system.runtime.remoting><application><channels>"
            + "<channel ref=\"tcp\"" + (listening ? " port=\"0\"" : "") + "><clientProviders><formatter ref=\"binary\" />"
            + "<provider type=\"RemotingRedirectionProvider.ClientSinkProvider, RemotingRedirectionProvider\" />"
            + "<provider type=\"RemotingSecurityProvider.SecurityClientSinkProvider, RemotingSecurityProvider\">"
            + "<securityProviderData username=\"" + user + "\" password=\"" + password + "\" /></provider>"
            + (otherMac ? "<provider type=\"OtherMacProvider, DataQueryService.Tests\" />" : "")
            + "</clientProviders><serverProviders>"
            + "<provider type=\"RemotingRedirectionProvider.ServerSinkProvider, RemotingRedirectionProvider\">"
            + "<customProviderData redirectorURL=\"" + RedirectorHostFixture.Url + "\" connectionRetryInterval=\"10\" /></provider>"
            + "<formatter ref=\"binary\" typeFilterLevel=\"Full\" /></serverProviders></channel>"
            + "</channels></application></system.runtime.remoting></configuration>");
        domain = AppDomain.CreateDomain(user, null, new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = file,
        });
        agent = (Agent)domain.CreateInstanceAndUnwrap(typeof(Agent).Assembly.FullName, typeof(Agent).FullName);
        this.listening = listening;
        if (listening)
        {
            agent.Run(Agent.StartListening);
        }
    }

    public object Run(Func<object> call)
    {
        return agent.Run(call);
    }

    public string[] Received(string expected)
    {
        return (string[])agent.Run(Agent.WaitForReceived, expected);
    }

    /// <summary>
    /// Stops the process as if it had died: no goodbye to the Redirector.
    /// </summary>
    public void Kill()
    {
        AppDomain.Unload(domain);
    }

    public void Dispose()
    {
        if (listening)
        {
            agent.Run(() => { ServerSinkProvider.RevokeDestinationSlot(); return null; });
        }
        Kill();
    }
}

/// <summary>
/// Runs inside a RemotingProcess.
/// </summary>
public class Agent : MarshalByRefObject
{
    public static readonly List<string> Received = new List<string>();

    public Agent()
    {
        RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
    }

    public object Run(Func<object> call)
    {
        return call();
    }

    public object Run(Func<string, object> call, string argument)
    {
        return call(argument);
    }

    public static IRedirector Redirector
    {
        get { return (IRedirector)Activator.GetObject(typeof(IRedirector), RedirectorHostFixture.Url); }
    }

    /// <summary>
    /// Serves BRABENOMsgReceiver.rem, Echo.rem and Monitor.rem, starts a ping and a request
    /// listener and waits until the Redirector counts both.
    /// </summary>
    public static object StartListening()
    {
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(TestReceiver), "BRABENOMsgReceiver.rem", WellKnownObjectMode.Singleton);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(Echo), "Echo.rem", WellKnownObjectMode.Singleton);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(TestMonitor), "Monitor.rem", WellKnownObjectMode.Singleton);
        ServerSinkProvider.StartWaitRedirectedMsg(null, true, delegate { });
        StartRequestListener();
        return null;
    }

    public static object StartRequestListener()
    {
        ServerSinkProvider.StartWaitRedirectedMsg(null, false, delegate { });
        return WaitFor(() => Redirector.GetBRABENOClientStatistics().ListenerThreads == 1 && Redirector.GetBRABENOClientStatistics().PingThreads == 1);
    }

    /// <summary>
    /// Takes, on four threads and for as long as this process lives, the pings that the
    /// Redirector queues for this user, and never answers them.
    /// </summary>
    public static object StealPings()
    {
        for (int i = 0; i < 4; i++)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Redirector.GetNextPingRequest(1);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }
        return null;
    }

    /// <summary>
    /// Polls until the condition holds, for at most 20 seconds.
    /// </summary>
    public static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if (condition())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            Thread.Sleep(200);
        }
        return false;
    }

    public static string[] ReceivedNow()
    {
        lock (Received)
        {
            return Received.ToArray();
        }
    }

    /// <summary>
    /// What this process received, once it holds expected or 20 seconds have passed.
    /// </summary>
    public static object WaitForReceived(string expected)
    {
        WaitFor(() => ReceivedNow().Contains(expected));
        return ReceivedNow();
    }

    /// <summary>
    /// A proxy to Echo.rem of the listening client clientId, reached through the Redirector; the
    /// host in its url is never looked up.
    /// </summary>
    public static Echo EchoOf(string clientId)
    {
        ChannelDataStore store = new ChannelDataStore(new[] { "tcp://" + clientId + ":9100" });
        new ReachabilityData(RedirectorHostFixture.Url, clientId).Save(store);
        return (Echo)RemotingServices.Connect(typeof(Echo), "tcp://" + clientId + ":9100/Echo.rem", store);
    }
}

public class Echo : MarshalByRefObject
{
    public string Who(int delay)
    {
        Thread.Sleep(delay);
        return Thread.CurrentPrincipal.Identity.Name;
    }

    public void Fail()
    {
        throw new InvalidOperationException("Failed in the receiving process.");
    }

    public bool Ping()
    {
        return true;
    }

    [OneWay]
    public void Note(string text)
    {
        Thread.Sleep(1000);
        lock (Agent.Received)
        {
            Agent.Received.Add(text);
        }
    }
}

/// <summary>
/// Stands in for the service's BRABENOMsgReceiver, which the Redirector pings.
/// </summary>
public class TestReceiver : MarshalByRefObject, IDQSRequestReceiver
{
    public bool Ping()
    {
        return true;
    }

    public string EchoMessage(string message)
    {
        return message;
    }

    public object SendBinarySoapRequestResponse(object message)
    {
        return message;
    }

    public void SendBinarySoapRequest(object message)
    {
    }
}

/// <summary>
/// Stands in for the monitor program's IMonitor.
/// </summary>
public class TestMonitor : MarshalByRefObject, IMonitor
{
    public bool Ping()
    {
        return true;
    }

    public void EventNotify(MonitorEventArgs args)
    {
        lock (Agent.Received)
        {
            Agent.Received.Add(args.EventMessage);
        }
    }
}

/// <summary>
/// Sends another MAC address than the security provider's, as a second machine would.
/// </summary>
public class OtherMacProvider : IClientChannelSinkProvider
{
    public OtherMacProvider(IDictionary properties, ICollection providerData)
    {
    }

    public IClientChannelSinkProvider Next { get; set; }

    public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
    {
        return new Sink(Next.CreateSink(channel, url, remoteChannelData));
    }

    private class Sink : BaseChannelSinkWithProperties, IClientChannelSink
    {
        public Sink(IClientChannelSink next)
        {
            NextChannelSink = next;
        }

        public IClientChannelSink NextChannelSink { get; private set; }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            requestHeaders["SecurityMacAddress"] = "0A0B0C0D0E0F";
            NextChannelSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
