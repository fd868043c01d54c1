/*
 * Each RemotingProcess logs one user, dqs, client or monitor, into the redirector over loopback.
 * Its Run method executes a lambda in that process and returns the result or surfaces the
 * exception to the test. A listening dqs process registers with the redirector, and a client's
 * requests reach its echo object and run there. Missing rights, a wrong password and a second
 * login from another MAC address are refused with exact messages. Further tests revoke listeners
 * and the client slot, and watch the connection counts change. A monitor receives the redirector's
 * events until it detaches. Tests in the Redirector collection run one after another, never in
 * parallel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using RemotingRedirectionProvider;
using Xunit;

/// <summary>
/// Redirection over tcp remoting on loopback, through the example Redirector host: "dqs" listens,
/// "client" sends requests, "monitor" watches (users and rights of the host's configuration).
/// </summary>
[Collection("Redirector")]
public class RedirectionTests
{
    [Fact]
    public void ListeningProcessIsRegisteredAndAnswers()
    {
        using (RemotingProcess service = new RemotingProcess("dqs", "dqs_secret", listening: true))
        {
            // The service pings the server and itself, then counts one active request listener.
            Assert.Equal(true, service.Run(() => ServerSinkProvider.PingServer(5)));
            Assert.Equal(true, service.Run(() => ServerSinkProvider.CanPingSelf(5)));
            Assert.Equal(1, service.Run(() => ServerSinkProvider.ActiveRequestListeners));
            // "1 1 0" means one ping listener active, one request listener active, and no request
            // connection disconnected.
            Assert.Equal("1 1 0", service.Run(() => string.Join(" ",
                ConnectionManager.Instance.PingConnectionManager.NumOfListenersActive(),
                ConnectionManager.Instance.RequestConnectionManager.NumOfListenersActive(),
                ConnectionManager.Instance.RequestConnectionManager.NumDisconnected())));
        }
    }

    [Fact]
    public void RequestsRunInTheListeningProcessUnderTheCallersPrincipal()
    {
        using (RemotingProcess service = new RemotingProcess("dqs", "dqs_secret", listening: true))
        using (RemotingProcess requestor = new RemotingProcess("client", "client_secret"))
        {
            // Who(0) reports the caller as seen inside dqs. The answer "client" shows the request
            // ran under the sender's principal, not the receiver's.
            Assert.Equal("client", requestor.Run(() => Agent.EchoOf("dqs").Who(0)));
            Assert.Equal(true, requestor.Run(() => Agent.EchoOf("dqs").Ping()));
            // The exception thrown by Fail in the receiving process reaches the caller with its
            // type and message.
            InvalidOperationException failed = Assert.Throws<InvalidOperationException>(() => requestor.Run(() => { Agent.EchoOf("dqs").Fail(); return null; }));
            Assert.Equal("Failed in the receiving process.", failed.Message);

            Stopwatch oneWay = Stopwatch.StartNew();
            // Note is timed as a one-way call: it must return within 900 ms, and its arrival is
            // checked separately in the service process.
            requestor.Run(() => { Agent.EchoOf("dqs").Note("noted"); return null; });
            Assert.InRange(oneWay.ElapsedMilliseconds, 0, 900);
            Assert.Contains("noted", service.Received("noted"));

            // Sending to a name with no listening process fails with the redirector's own message.
            Exception notListening = Assert.ThrowsAny<Exception>(() => requestor.Run(() => Agent.EchoOf("nobody").Who(0)));
            Assert.Equal("Client \"nobody\" is currently not listening on server", notListening.Message);
        }
    }

    [Fact]
    public void RightsPasswordsAndMacAddressesAreChecked()
    {
        using (RemotingProcess service = new RemotingProcess("dqs", "dqs_secret", listening: true))
        {
            using (RemotingProcess monitor = new RemotingProcess("monitor", "monitor_secret"))
            {
                // monitor may log in but has no right to send requests.
                Exception notSender = Assert.ThrowsAny<Exception>(() => monitor.Run(() => Agent.EchoOf("dqs").Who(0)));
                Assert.Equal("User \"monitor\" is not authorized to send requests via this server", notSender.Message);
            }
            using (RemotingProcess requestor = new RemotingProcess("client", "client_secret"))
            {
                // client may send requests but has no right to take them, so GetNextRequest is
                // refused.
                SecurityException notReceiver = Assert.Throws<SecurityException>(() => requestor.Run(() => Agent.Redirector.GetNextRequest(0.1)));
                Assert.Equal("User \"client\" do not have the rights to perform requested action on server.", notReceiver.Message);
            }
            using (RemotingProcess wrongPassword = new RemotingProcess("dqs", "guess"))
            {
                Exception refused = Assert.ThrowsAny<Exception>(() => wrongPassword.Run(() => Agent.Redirector.Ping()));
                Assert.Equal("Authentication failed for user \"dqs\".", refused.Message);
            }
            // Same user and password but another MAC address, while the first dqs is still logged
            // in, so the second login is refused.
            using (RemotingProcess otherMachine = new RemotingProcess("dqs", "dqs_secret", otherMac: true))
            {
                SecurityException second = Assert.Throws<SecurityException>(() => otherMachine.Run(() => Agent.Redirector.GetNextPingRequest(0.1)));
                Assert.Equal("Another client with ID \"dqs\" is already logged in.", second.Message);
            }
        }
    }

    [Fact]
    public void ListenersAndTheClientSlotAreRevoked()
    {
        using (RemotingProcess service = new RemotingProcess("dqs", "dqs_secret", listening: true))
        {
            // "1 0 1 0" means one listener thread and one ping thread, each with an active count
            // equal to it.
            Assert.Equal("1 0 1 0", service.Run(() => Stats(Agent.Redirector.GetBRABENOClientStatistics())));

            service.Run(() => { ServerSinkProvider.RevokeRequestListener(); return null; });
            // The disconnect is awaited with WaitFor instead of being checked at once, and only
            // then is the listener count read.
            Assert.Equal(true, service.Run(() => Agent.WaitFor(() => ConnectionManager.Instance.RequestConnectionManager.NumDisconnected() == 1)));
            Assert.Equal(0, service.Run(() => ServerSinkProvider.ActiveRequestListeners));

            // A listener is started again so that RevokeRequestListeners has one to revoke.
            // Afterwards one connection is disconnected and none is active.
            Assert.Equal(true, service.Run(Agent.StartRequestListener));
            service.Run(() => { ServerSinkProvider.RevokeRequestListeners(); return null; });
            Assert.Equal(true, service.Run(() => Agent.WaitFor(() => ConnectionManager.Instance.RequestConnectionManager.NumDisconnected() == 1
                && ConnectionManager.Instance.RequestConnectionManager.NumOfListenersActive() == 0)));

            service.Run(() => { ServerSinkProvider.RevokeDestinationSlot(); return null; });
            // After its slot is revoked the server no longer knows dqs, and its ping connection is
            // disconnected too.
            Exception removed = Assert.ThrowsAny<Exception>(() => service.Run(() => Agent.Redirector.GetBRABENOClientStatistics()));
            Assert.Equal("Client \"dqs\" was not found on server.", removed.Message);
            Assert.Equal(true, service.Run(() => Agent.WaitFor(() => ConnectionManager.Instance.PingConnectionManager.NumDisconnected() == 1)));
        }
    }

    private static string Stats(KnownRemObjects.BRABENOClientStatsDTO stats)
    {
        // Prints configured listener threads, active minus configured, ping threads, and active
        // minus configured. For example, 1 and 1 listeners with 1 and 1 ping threads print "1 0 1
        // 0".
        return stats.ListenerThreads + " " + (stats.ActiveListenerThreads - stats.ListenerThreads) + " " + stats.PingThreads + " " + (stats.ActivePingThreads - stats.PingThreads);
    }

    [Fact]
    public void MonitorReceivesTheRedirectorsEventsUntilItDetaches()
    {
        using (RemotingProcess monitor = new RemotingProcess("monitor", "monitor_secret", listening: true))
        using (RemotingProcess requestor = new RemotingProcess("client", "client_secret"))
        {
            monitor.Run(() => { Agent.Redirector.AttachMonitor(); return null; });
            // This process is not in a using block, because killing it below is the event under
            // test.
            RemotingProcess service = new RemotingProcess("dqs", "dqs_secret", listening: true);
            requestor.Run(() => Agent.EchoOf("dqs").Who(0));
            const string request = "Request \"Who\" received for client \"dqs\" from \"client\"";
            Assert.Contains(request, monitor.Received(request));

            service.Kill();
            const string removed = "Client \"dqs\" could not be pinged and has been removed from server.";
            // Received returns the events seen so far, and they are joined into the failure
            // message so a miss shows what did arrive.
            string[] events = monitor.Received(removed);
            Assert.True(events.Contains(removed), string.Join("\n", events));

            monitor.Run(() => { Agent.Redirector.DetachMonitor(); return null; });
            // The event count right after detaching. A refused request and a two-second wait must
            // not add any events.
            int seen = (int)monitor.Run(() => Agent.ReceivedNow().Length);
            Assert.ThrowsAny<Exception>(() => requestor.Run(() => Agent.EchoOf("dqs").Who(0)));
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(seen, monitor.Run(() => Agent.ReceivedNow().Length));
        }
    }
}
