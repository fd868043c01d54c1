using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

/// <summary>
/// The DataQueryService as its users start it, mono-service in its build folder, or in a copy of
/// that folder with a changed configuration; stopped as mono-service is stopped, by SIGTERM.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    public static readonly string BuildFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../DataQueryService/bin/Debug"));
    public readonly string Folder;
    private readonly Process process;

    public ServiceProcess(string folder = null)
    {
        Folder = folder ?? BuildFolder;
        process = Process.Start(new ProcessStartInfo("mono-service",
            "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), "dqs-" + Guid.NewGuid().ToString("N") + ".lock") + " DataQueryService.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Folder,
        });
        ConsoleLine = process.StandardOutput.ReadLine();
    }

    public string ConsoleLine { get; private set; }

    public string Log
    {
        get
        {
            using (FileStream stream = new FileStream(Path.Combine(Folder, "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Asks for the server time until the service answers, for at most 30 seconds.
    /// </summary>
    public bool Serving()
    {
        for (int i = 0; i < 30; i++)
        {
            if (Client.Run("GetServerTime").Contains("GetServerTimeResult"))
            {
                return true;
            }
            Thread.Sleep(1000);
        }
        return false;
    }

    public void Stop()
    {
        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
        Assert.True(process.WaitForExit(30000));
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            Stop();
        }
    }

    /// <summary>
    /// A copy of the service's build folder whose configuration the change has edited.
    /// </summary>
    public static string Copy(Action<XmlDocument> change)
    {
        string folder = Path.Combine(Path.GetTempPath(), "dqs-service-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(BuildFolder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("log.txt")))
        {
            string target = Path.Combine(folder, file.Substring(BuildFolder.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        XmlDocument config = new XmlDocument();
        config.Load(Path.Combine(folder, "DataQueryService.exe.config"));
        change(config);
        config.Save(Path.Combine(folder, "DataQueryService.exe.config"));
        return folder;
    }
}

/// <summary>
/// The example client, run as its users run it; a policy variant runs a copy of it whose policy
/// file the change has edited.
/// </summary>
public static class Client
{
    public static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../examples/DataQueryClient/bin/Debug"));

    public static string Run(params string[] args)
    {
        return RunIn(Folder, args);
    }

    public static string RunIn(string folder, params string[] args)
    {
        Process client = Process.Start(new ProcessStartInfo("mono",
            "DataQueryClient.exe " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = folder,
        });
        string output = client.StandardOutput.ReadToEnd().Trim();
        client.WaitForExit();
        return output;
    }

    public static string WithPolicy(Action<XmlDocument> change)
    {
        string folder = Path.Combine(Path.GetTempPath(), "dqs-client-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(Folder))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        XmlDocument policy = new XmlDocument();
        policy.Load(Path.Combine(folder, "wse3policyCache.config"));
        change(policy);
        policy.Save(Path.Combine(folder, "wse3policyCache.config"));
        return folder;
    }
}
