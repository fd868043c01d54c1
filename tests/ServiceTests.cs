/*
 * End-to-end tests that start the data query service as a separate process against a shared
 * Redirector host fixture, call its operations through a client process, and check replies, logs
 * and the files it writes in its folder. Every test in the "Redirector" collection shares one
 * host, so a test that disposes or replaces it must start the default host again before it ends.
 * Some tests first edit a copied service configuration, and one edits a copied host configuration.
 * The last class calls the restart routine inside the test process and reads the log that call
 * produces.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

/// <summary>
/// The whole path: the example Redirector host, the service under mono-service, the example
/// client; users and passwords of the shipped configurations.
/// </summary>
[Collection("Redirector")]
public class ServiceTests
{
    /// <summary>
    /// Shared by all tests in the collection; tests that dispose it call Start again so later tests
    /// find a running Redirector.
    /// </summary>
    private readonly RedirectorHostFixture host;

    public ServiceTests(RedirectorHostFixture host)
    {
        this.host = host;
    }

    /// <summary>
    /// Returns the inner text of the first element with this name, matched by regex, so it only
    /// works when that element holds no child elements; for
    /// "&lt;GetFileSizeResult&gt;42&lt;/GetFileSizeResult&gt;" it returns "42". A missing element
    /// fails the test with the whole reply as the message.
    /// </summary>
    private static string Text(string reply, string element)
    {
        Match match = Regex.Match(reply, "<" + element + "[^>]*>([^<]*)</" + element + ">");
        Assert.True(match.Success, reply);
        return match.Groups[1].Value;
    }

    [Fact]
    public void ServiceStartsListensAndLeavesTheRedirectorWhenStopped()
    {
        string processExit = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "ProcessExit.txt");
        // Deleted first so that a file left by an earlier run cannot satisfy the final assertion.
        File.Delete(processExit);
        using (ServiceProcess service = new ServiceProcess())
        using (RemotingProcess client = new RemotingProcess("client", "client_secret"))
        {
            Assert.Equal("Listening for messages at urn:DataQueryService via: soap.rem://dqs/DataQueryService", service.ConsoleLine);
            Assert.True(service.Serving());
            Assert.Contains("Service is running", service.Log);
            Assert.Contains(" * Via: soap.rem://dqs/DataQueryService\r\n * Address: urn:DataQueryService", service.Log);

            // After the stop, the client polls the Redirector until a lookup of "dqs" throws this
            // exact not-found message, which shows that the service has left the Redirector. Any
            // other exception type escapes the lambda.
            service.Stop();
            Assert.Equal(true, client.Run(() => Agent.WaitFor(() =>
            {
                try
                {
                    Agent.Redirector.GetBRABENOClientStatistics("dqs");
                    return false;
                }
                catch (NullReferenceException ex)
                {
                    return ex.Message == "Client \"dqs\" was not found on server.";
                }
            })));
        }
        // mono-service runs ProcessExit handlers with its own folder as the base folder.
        Assert.StartsWith("Process exits!", File.ReadAllText(processExit));
    }

    [Fact]
    public void ServiceWaitsForTheRedirectorAndConnectsWhenItComesUp()
    {
        // The host is down before the service starts, so the service's first connection attempt
        // fails.
        host.Dispose();
        using (ServiceProcess service = new ServiceProcess())
        {
            // Leaves time for the failed attempt and its retry notice to reach the log before the
            // host comes back.
            Thread.Sleep(3000);
            Assert.Contains("Unable to establish connection to server. Retry attempt will start in", service.Log);
            host.Start();
            Assert.True(service.Serving());
        }
    }

    [Fact]
    public void QueryResultIsFetchedFromTheService()
    {
        using (ServiceProcess service = new ServiceProcess())
        {
            Assert.True(service.Serving());
            // The query result is written to QueryData under the service folder, and its bytes
            // serve as the reference for the size, chunk and hash checks below.
            string reply = Client.Run("ExecuteSelectQuery", "selectQueryMessage=<connectionName>ODBCDataConnection</connectionName>"
                + "<selectQuery>SELECT id, name FROM items</selectQuery><fileName>fetched.bin</fileName>");
            string file = Text(reply, "serializedDataSetFile");
            Assert.Equal(Path.Combine(service.Folder, "QueryData", "fetched.bin"), file);
            byte[] content = File.ReadAllBytes(file);

            Assert.Contains("<string>fetched.bin</string>", Client.Run("GetFilesList"));
            Assert.Equal(content.Length.ToString(), Text(Client.Run("GetFileSize", "fileName=fetched.bin"), "GetFileSizeResult"));
            // A single chunk from offset 0 whose buffer size equals the file length returns the
            // whole file.
            Assert.Equal(Convert.ToBase64String(content), Text(Client.Run("DownloadChunk",
                "fileInfoObject=<fileName>fetched.bin</fileName><offset>0</offset><bufferSize>" + content.Length + "</bufferSize>"), "DownloadChunkResult"));
            // The hash is compared as BitConverter's dash-separated hex of the MD5.
            Assert.Equal(BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(content)),
                Text(Client.Run("CheckFileHash", "fileName=fetched.bin"), "CheckFileHashResult"));
            // A second connection name with an accounting name set; the selected value must appear
            // in the reply.
            Assert.Contains("<one>1</one>", Client.Run("ExecuteSelectQuery", "selectQueryMessage=<connectionName>MySQLODBCDataConnection</connectionName>"
                + "<selectQuery>SELECT 1 AS one</selectQuery><fileName>small.bin</fileName><accountingName>dqs</accountingName>"));
        }
    }

    [Fact]
    public void OtherOperationsReachTheServices()
    {
        using (ServiceProcess service = new ServiceProcess())
        {
            Assert.True(service.Serving());
            // A random name keeps leftover files from earlier runs from affecting the existence
            // checks.
            string name = "uploaded-" + Guid.NewGuid().ToString("N") + ".txt";
            Client.Run("UploadFile", "fileObject=<fileFullName>" + name + "</fileFullName><fileBytes>" + Convert.ToBase64String(new byte[] { 65, 66 }) + "</fileBytes>");
            Assert.Equal("AB", File.ReadAllText(Path.Combine(service.Folder, name)));
            Client.Run("DeleteFileOrDirectory", "fileObject=<fileFullName>" + name + "</fileFullName>");
            Assert.False(File.Exists(Path.Combine(service.Folder, name)));

            Assert.Contains("&lt;EndpointConfigurations&gt;", Client.Run("GetConfigurationFile"));
            Assert.Contains("usernameSecurity", Client.Run("GetPolicyCacheFile"));
            // Removing the old log ensures that the arguments found afterwards come from this
            // restart request.
            File.Delete(Path.Combine(service.Folder, "AppMaintainerLog.txt"));
            Client.Run("RestartService", "delay=5");
            Assert.Contains("-C simpleRestartOnly -A windowsService", Client.Run("GetApplicationMaintainerLog"));
            Assert.Contains("Returning servertime", Client.Run("GetLog", "getAll=false"));
            Assert.Contains("label=\"DataConnections\"", Client.Run("GetFolderAndFileInfo", "verbose=false"));
            Assert.Matches(@"\d\d-\d\d-\d\d \d\d:\d\d:\d\d", Text(Client.Run("GetServerTime"), "GetServerTimeResult"));
        }
    }

    [Fact]
    public void OnlyTheRightPasswordIsServed()
    {
        // Three policy variants are built before the service starts: a wrong password, an unknown
        // user, and an empty policy that sends no security header.
        string wrong = Client.WithPolicy(p => ((XmlElement)p.SelectSingleNode("//clientToken/username")).SetAttribute("password", "guess"));
        string unknown = Client.WithPolicy(p => ((XmlElement)p.SelectSingleNode("//clientToken/username")).SetAttribute("username", "stranger"));
        string none = Client.WithPolicy(p => p.SelectSingleNode("//policy").InnerXml = "");
        using (ServiceProcess service = new ServiceProcess())
        {
            Assert.True(service.Serving());
            string name = "refused-" + Guid.NewGuid().ToString("N") + ".txt";
            string upload = "fileObject=<fileFullName>" + name + "</fileFullName><fileBytes>QUI=</fileBytes>";

            Assert.Equal("Fault: The security token of user \"dqs\" could not be authenticated.", Client.RunIn(wrong, "UploadFile", upload));
            Assert.Equal("Fault: The security token of user \"stranger\" could not be authenticated.", Client.RunIn(unknown, "UploadFile", upload));
            Assert.Equal("Fault: Security requirements in UsernamePolicyAssertion are not satisfied because the security header is not present in the incoming message.",
                Client.RunIn(none, "UploadFile", upload));
            // Each refused call must also leave no file behind.
            Assert.False(File.Exists(Path.Combine(service.Folder, name)));
        }
    }

    [Fact]
    public void ServiceThatTheRedirectorCannotPingMailsItsLog()
    {
        SmtpSink sink = new SmtpSink();
        // Service copy with a 2-unit monitoring interval, disconnect mail turned on, and SMTP
        // pointed at the local sink.
        string folder = ServiceProcess.Copy(config =>
        {
            config.SelectSingleNode("//receiver/redirectorMonitoringInterval").InnerText = "2";
            config.SelectSingleNode("//receiver/sendDisconnectedMail").InnerText = "true";
            ((XmlElement)config.SelectSingleNode("//SmtpSettings/add[@key='port']")).SetAttribute("value", sink.Port.ToString());
        });
        // A host without client monitoring, so that only the service's own checks send pings.
        string hostFolder = Path.Combine(Path.GetTempPath(), "dqs-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(hostFolder);
        // The example host's build output is copied so that its configuration can be changed
        // without touching the default host.
        foreach (string file in Directory.GetFiles(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../examples/RedirectorHost/bin/Debug"))))
        {
            File.Copy(file, Path.Combine(hostFolder, Path.GetFileName(file)));
        }
        XmlDocument hostConfig = new XmlDocument();
        hostConfig.Load(Path.Combine(hostFolder, "RedirectorHost.exe.config"));
        ((XmlElement)hostConfig.SelectSingleNode("//add[@key='EnableClientMonitoring']")).SetAttribute("value", "false");
        hostConfig.Save(Path.Combine(hostFolder, "RedirectorHost.exe.config"));
        host.Dispose();
        // The default host is replaced by the modified copy; the finally block restores the
        // default so later tests are unaffected.
        host.Start(hostFolder);
        try
        {
            using (ServiceProcess service = new ServiceProcess(folder))
            using (RemotingProcess thief = new RemotingProcess("dqs", "dqs_secret"))
            {
                Assert.True(service.Serving());
                // A second login of the service's user takes the pings meant for the service, so
                // the Redirector cannot ping the service although its listeners are connected.
                thief.Run(Agent.StealPings);
                // Waits up to 90 for a message, passing that value to the sink.
                string mail = sink.Received(90);
                // The body starts after the first blank line and is base64-encoded UTF-8 with line
                // breaks, which are removed before decoding.
                string body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n") + 2).Replace("\n", "")));
                Assert.StartsWith("I was for some reason unexpectedly disconnected from server.", body);
                Assert.Contains("Service is running", body);
            }
        }
        finally
        {
            host.Dispose();
            host.Start();
        }
    }

    [Fact]
    public void MonitoredServiceReconnectsAfterTheRedirectorRestarts()
    {
        // A short monitoring interval makes the service notice the Redirector restart quickly.
        string folder = ServiceProcess.Copy(config =>
            config.SelectSingleNode("//receiver/redirectorMonitoringInterval").InnerText = "2");
        using (ServiceProcess service = new ServiceProcess(folder))
        {
            Assert.True(service.Serving());
            // Restarting the host drops the service's connection, and Serving must become true
            // again after the service reconnects by itself.
            host.Dispose();
            host.Start();
            Assert.True(service.Serving());
        }
    }
}

[Collection("ServiceFolder")]
public class AppRestarterServiceTests
{
    [Fact]
    public void RestartStartsTheApplicationMaintainer()
    {
        // Restart runs inside the test process, so the log is expected in the test's own base
        // folder.
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppMaintainerLog.txt");
        File.Delete(log);

        DataQueryService.AppRestarterService.Restart("simpleRestartOnly", "windowsService", 5);

        System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess();
        // The expected arguments include this process's id and name and the delay that was passed
        // in.
        Assert.Equal("-CsimpleRestartOnly -A windowsService -P " + self.Id + " -N " + self.ProcessName + " -D 5", File.ReadAllText(log).Trim());
    }
}
