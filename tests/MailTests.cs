/*
 * Runs the MailSender Mail class against an SMTP server inside the test process on a loopback
 * port. SmtpSink serves one connection at a time, answers each command with a fixed reply and
 * queues the text of each message it receives after DATA. The tests take messages from that queue
 * in the order they were sent and check their headers, decoding UTF-8 base64 encoded words first.
 * A temporary configuration file per test points Mail at the sink's port. The tests cover defaults
 * from that file, overrides given as arguments, explicit settings, the asynchronous callbacks, and
 * missing settings.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MailSender;
using Xunit;

/// <summary>
/// A loopback SMTP server that keeps the messages it receives: Mono's SmtpClient does not read a
/// pickup directory from system.net/mailSettings.
/// </summary>
public class SmtpSink
{
    /// <summary>
    /// A thread-safe queue between the accept thread, which adds messages, and the test thread,
    /// which takes them.
    /// </summary>
    private readonly BlockingCollection<string> received = new BlockingCollection<string>();

    public SmtpSink()
    {
        // Port 0 lets the system pick a free port, which is read back below and written into each
        // test configuration.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                // Connections are served one after another on this single thread. A second client
                // waits until the first sends QUIT or closes its stream.
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 sink");
                    // Every command other than DATA and QUIT, such as EHLO, MAIL FROM or RCPT TO,
                    // gets a plain 250. Nothing in the commands is checked.
                    for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go ahead");
                            StringBuilder message = new StringBuilder();
                            // Lines are read until the lone dot that ends SMTP data. A line
                            // starting with a doubled dot is kept as received, without removing
                            // the extra dot.
                            for (string data = reader.ReadLine(); data != "."; data = reader.ReadLine())
                            {
                                message.Append(data).Append('\n');
                            }
                            received.Add(message.ToString());
                        }
                        // After DATA this 250 acknowledges the message; after any other command it
                        // answers that command.
                        writer.WriteLine("250 ok");
                    }
                    writer.WriteLine("221 bye");
                }
            }
        }) { IsBackground = true }.Start();
    }

    public int Port { get; private set; }

    public string Received(int seconds = 10)
    {
        string message;
        // TryTake waits up to the given seconds, 10 by default, so a mail that never arrives fails
        // the test instead of hanging it.
        Assert.True(received.TryTake(out message, seconds * 1000));
        return message;
    }
}

/// <summary>
/// Mail as the service sends it, received by a loopback SMTP sink.
/// </summary>
public class MailTests
{
    /// <summary>
    /// One sink serves every test in the class. Static initializers run in textual order, so the
    /// port below is read from a listener that has already started.
    /// </summary>
    private static readonly SmtpSink sink = new SmtpSink();
    private static readonly int port = sink.Port;

    private static string MailConfig(string defaults)
    {
        string file = Path.Combine(Path.GetTempPath(), "dqs-mail-" + Guid.NewGuid().ToString("N") + ".config");
        File.WriteAllText(file, "<configuration><MailSettings><SmtpSettings>"
            + "<add key=\"mailaddress\" value=\"service@example.com\" /><add key=\"port\" value=\"" + port + "\" />"
            + "<add key=\"host\" value=\"localhost\" /><add key=\"enableSSL\" value=\"false\" />"
            + "</SmtpSettings><DefaultSendSettings>" + defaults + "</DefaultSendSettings></MailSettings></configuration>");
        return file;
    }

    private static string Received()
    {
        return sink.Received();
    }

    private static void AssertHeader(string message, string header, string expected)
    {
        // Takes the first line that starts with the header name, a colon and a space, and strips
        // that prefix. For "To" that is header.Length + 2 = 4 characters.
        string value = message.Split('\n').First(l => l.StartsWith(header + ": ")).Substring(header.Length + 2);
        // An encoded word such as =?utf-8?B?...?= is replaced by its decoded text, so display
        // names and subjects can be compared as plain strings. Only the first match is decoded;
        // replacing it also covers repeats of the same word.
        Match encoded = Regex.Match(value, @"=\?utf-8\?B\?([^?]*)\?=", RegexOptions.IgnoreCase);
        if (encoded.Success)
        {
            value = value.Replace(encoded.Value, Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Groups[1].Value)));
        }
        Assert.Contains(expected, value);
    }

    [Fact]
    public void MailFromTheConfiguredDefaultsAndFromArgumentsIsSent()
    {
        string config = MailConfig("<add key=\"to\" value=\"admin@example.com\" /><add key=\"from\" value=\"dqs@example.com\" />"
            + "<add key=\"displayname\" value=\"Query Service\" /><add key=\"subject\" value=\"Service notice\" />");

        new Mail(config).SendMail("Body text");
        string byDefaults = Received();
        AssertHeader(byDefaults, "To", "admin@example.com");
        AssertHeader(byDefaults, "From", "Query Service");
        AssertHeader(byDefaults, "From", "dqs@example.com");
        AssertHeader(byDefaults, "Subject", "Service notice");
        // The configured defaults send with X-Priority 1. The explicit MailPriority.Low mail below
        // must carry 5.
        AssertHeader(byDefaults, "X-Priority", "1");
        // The body arrives base64-encoded, so it is compared as the base64 of its UTF-8 bytes.
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Body text")), byDefaults);

        new Mail(config).SendMail("Other body", "Other Name", "Other subject");
        string byArguments = Received();
        AssertHeader(byArguments, "From", "Other Name");
        AssertHeader(byArguments, "Subject", "Other subject");
        new Mail(config).SendMail("Other body", "Only Name");
        AssertHeader(Received(), "From", "Only Name");

        // This Mail is built from explicit account, password, port, host and SSL values instead of
        // a configuration file. All sending details come from the SendMail arguments.
        new Mail("a@example.com", "pw", port, "localhost", false)
            .SendMail("user@example.com", "me@example.com", "Me", "Low one", "Text", MailPriority.Low);
        string explicitSettings = Received();
        AssertHeader(explicitSettings, "To", "user@example.com");
        AssertHeader(explicitSettings, "X-Priority", "5");
    }

    [Fact]
    public void AsynchronousMailCallsBackWhenSent()
    {
        string config = MailConfig("<add key=\"to\" value=\"admin@example.com\" /><add key=\"from\" value=\"dqs@example.com\" />"
            + "<add key=\"displayname\" value=\"Query Service\" /><add key=\"subject\" value=\"Async notice\" />");
        ManualResetEvent sent = new ManualResetEvent(false);

        // The completion callback sets the event. WaitOne bounds the wait at 10 seconds before the
        // message is taken from the sink.
        new Mail(config).SendMailAsync("Async body", (sender, e) => sent.Set());
        Assert.True(sent.WaitOne(10000));
        AssertHeader(Received(), "Subject", "Async notice");

        ManualResetEvent sentToo = new ManualResetEvent(false);
        new Mail("a@example.com", "pw", port, "localhost", false)
            .SendMailAsync("user@example.com", "me@example.com", "Me", "Async low", "Text", MailPriority.Low, (sender, e) => sentToo.Set());
        Assert.True(sentToo.WaitOne(10000));
        AssertHeader(Received(), "Subject", "Async low");
    }

    [Fact]
    public void MissingDefaultOrSettingsRaise()
    {
        // This configuration has no displayname or subject default, so the one-argument SendMail
        // must raise ConfigurationErrorsException.
        string config = MailConfig("<add key=\"to\" value=\"admin@example.com\" /><add key=\"from\" value=\"dqs@example.com\" />");

        Assert.Throws<ConfigurationErrorsException>(() => new Mail(config).SendMail("Body"));
        // A Mail built from explicit settings refuses the one-argument overload with
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new Mail("a@example.com", "pw", 25, "localhost", false).SendMail("Body"));
    }
}
