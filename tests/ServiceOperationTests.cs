/*
 * Drives the service's operations directly through the shared BRABENOServices.Instance and checks
 * what each one leaves on disk or returns. The operations covered are listing, sizing, hashing and
 * chunked download of query results; refusal of names that leave their folder; uploads, deletes
 * and update folders relative to the build output; configuration and policy replacement with
 * backups and the restart commands written to the maintainer log; log reading, clearing and
 * rolling; and XML folder listings. Files a test writes into the shared base folder, such as log
 * rolls or the policy file, are removed or restored within that test.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using DataQueryService;
using DQSBLL;
using Xunit;

/// <summary>
/// The service's own operations, each through BRABENOServices.Instance as the SOAP service calls
/// it; the base folder is the test's build output, laid out further by each test.
/// </summary>
public class DownloadTests
{
    [Fact]
    public void ResultDownloadsInChunksWithSizeAndHash()
    {
        // A fresh GUID folder per run keeps the query data of separate runs apart.
        string queryDataPath = Path.Combine(Path.GetTempPath(), "dqs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(queryDataPath);
        // With 2500 bytes and chunks of 1000, the download below gets 1000, 1000 and then 500
        // bytes; the seed makes the content the same on every run.
        byte[] content = new byte[2500];
        new Random(7).NextBytes(content);
        File.WriteAllBytes(Path.Combine(queryDataPath, "result.bin"), content);
        BRABENOServices services = BRABENOServices.Instance;

        Assert.Equal(new[] { "result.bin" }, services.GetFilesList(queryDataPath));
        Assert.Equal(2500, services.GetFileSize("result.bin", queryDataPath));
        // BitConverter.ToString gives uppercase hex pairs joined by hyphens, so CheckFileHash must
        // return the MD5 in exactly that form.
        Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(content)), services.CheckFileHash("result.bin", queryDataPath));
        MemoryStream downloaded = new MemoryStream();
        byte[] chunk;
        do
        {
            // The offset is what has been written so far, so each request resumes after the last
            // byte: offsets 0, 1000 and 2000, and the loop stops at the first chunk shorter than
            // bufferSize.
            chunk = services.DownloadChunk(new FileInfoObject { fileName = "result.bin", offset = downloaded.Length, bufferSize = 1000 }, queryDataPath);
            downloaded.Write(chunk, 0, chunk.Length);
        }
        while (chunk.Length == 1000);
        Assert.Equal(500, chunk.Length);
        Assert.Equal(content, downloaded.ToArray());
        // An offset of 2501 is past the end of the 2500-byte file and must be refused, not
        // answered with an empty chunk.
        Assert.Throws<InvalidOperationException>(() => services.DownloadChunk(new FileInfoObject { fileName = "result.bin", offset = 2501, bufferSize = 1000 }, queryDataPath));
    }

    [Fact]
    public void NamesOutsideTheQueryDataFolderAreRefused()
    {
        string queryDataPath = Path.Combine(Path.GetTempPath(), "dqs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(queryDataPath);
        File.WriteAllText(queryDataPath + "-beside.bin", "beside");
        // Going up one level with "../" reaches a real file that sits beside the query folder, so
        // each refusal below comes from the name check and not from a missing file.
        string beside = "../" + Path.GetFileName(queryDataPath) + "-beside.bin";
        BRABENOServices services = BRABENOServices.Instance;

        Assert.Throws<UnauthorizedAccessException>(() => services.DownloadChunk(new FileInfoObject { fileName = beside, bufferSize = 1000 }, queryDataPath));
        Assert.Throws<UnauthorizedAccessException>(() => services.GetFileSize(beside, queryDataPath));
        Assert.Throws<UnauthorizedAccessException>(() => services.CheckFileHash(beside, queryDataPath));
        // The select query is refused by its target fileName before it runs, and the check that
        // follows shows the neighbouring file was not overwritten.
        Assert.Throws<UnauthorizedAccessException>(() => services.ExecuteSelectQuery(new DataConnectionManager.IDataConnection.SelectQueryMessage
            { connectionName = "ODBCDataConnection", selectQuery = "SELECT 1", fileName = beside }, queryDataPath));
        Assert.Equal("beside", File.ReadAllText(queryDataPath + "-beside.bin"));
    }
}

public class UploadAndDeleteTests
{
    /// <summary>
    /// Upload and delete names resolve against this folder, the test's build output.
    /// </summary>
    private static readonly string baseFolder = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// This helper hides System.IO.File inside the class, which is why file reads below name
    /// System.IO.File in full.
    /// </summary>
    private static FileObject File(string name, string text)
    {
        return new FileObject { fileFullName = name, fileBytes = System.Text.Encoding.UTF8.GetBytes(text) };
    }

    [Fact]
    public void UploadLandsInsideTheBaseFolderAndDeleteRemovesIt()
    {
        string folder = "upload-" + Guid.NewGuid().ToString("N");
        BRABENOServices services = BRABENOServices.Instance;

        // The sub folder does not exist yet, so UploadFile must create missing folders; the second
        // upload shows that an existing file is overwritten.
        services.UploadFile(File(folder + "/sub/a.txt", "uploaded"));
        Assert.Equal("uploaded", System.IO.File.ReadAllText(Path.Combine(baseFolder, folder, "sub", "a.txt")));
        services.UploadFile(File(folder + "/sub/a.txt", "again"));
        Assert.Equal("again", System.IO.File.ReadAllText(Path.Combine(baseFolder, folder, "sub", "a.txt")));
        Assert.Throws<UnauthorizedAccessException>(() => services.UploadFile(File("../outside.txt", "x")));

        services.DeleteFileOrDirectory(File(folder + "/sub/a.txt", ""));
        Assert.False(System.IO.File.Exists(Path.Combine(baseFolder, folder, "sub", "a.txt")));
        // The folder still holds the now-empty sub folder, so deleting it by name must take its
        // contents too; deleting it again must throw.
        services.DeleteFileOrDirectory(File(folder, ""));
        Assert.False(Directory.Exists(Path.Combine(baseFolder, folder)));
        Assert.Throws<InvalidOperationException>(() => services.DeleteFileOrDirectory(File(folder, "")));
    }

    [Fact]
    public void UpdatesLandInTheUpdateFolderAndAreCleared()
    {
        string updates = "updates-" + Guid.NewGuid().ToString("N");
        BRABENOServices services = BRABENOServices.Instance;

        // Only the file name of the client-side path is kept, and it lands in the named updates
        // folder under the base folder; an empty folder name is rejected.
        services.UploadUpdates(File("C:/client/side/DQSBLL.dll", "new version"), updates);
        Assert.Equal("new version", System.IO.File.ReadAllText(Path.Combine(baseFolder, updates, "DQSBLL.dll")));
        services.UploadUpdates(File("C:/client/side/DQSBLL.dll", "newer"), updates);
        Assert.Equal("newer", System.IO.File.ReadAllText(Path.Combine(baseFolder, updates, "DQSBLL.dll")));
        Assert.Throws<ArgumentException>(() => services.UploadUpdates(File("a.dll", "x"), ""));

        // Clearing removes the files but keeps the folder, because GetFiles on it still succeeds;
        // a folder that does not exist throws instead.
        services.ClearUpdateFilesDirectory(updates);
        Assert.Empty(Directory.GetFiles(Path.Combine(baseFolder, updates)));
        Assert.Throws<DirectoryNotFoundException>(() => services.ClearUpdateFilesDirectory(updates + "-missing"));
    }
}

/// <summary>
/// Tests in one xunit collection run one after another, so this test's edits to the configuration
/// and policy files do not overlap others in that collection.
/// </summary>
[Collection("ServiceFolder")]
public class ConfigurationAndRestartTests
{
    [Fact]
    public void FilesAreReplacedWithBackupsAndEveryRestartReachesTheMaintainer()
    {
        string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
        string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
        string policyFile = Path.Combine(baseFolder, "wse3policyCache.config");
        string maintainerLog = Path.Combine(baseFolder, "AppMaintainerLog.txt");
        // Starting without a maintainer log means only the four commands caused below are
        // compared.
        System.IO.File.Delete(maintainerLog);
        string shippedPolicy = System.IO.File.ReadAllText(policyFile);
        // Known policy text makes the backup and the read-back checkable; the shipped content is
        // written back before the restarts.
        System.IO.File.WriteAllText(policyFile, "<policies>old</policies>");
        BRABENOServices services = BRABENOServices.Instance;

        string config = services.GetConfigurationFile();
        Assert.Contains("<DataConnections>", config);
        // Writing back the unchanged configuration still makes a backup, which therefore equals
        // the text that was read.
        services.SetConfigurationFile(config, "DQS Test");
        Assert.Equal(config, System.IO.File.ReadAllText(configFile + ".bak"));
        Assert.Equal("<policies>old</policies>", services.GetPolicyCacheFile());
        services.SetPolicyCacheFile("<policies>new</policies>", "DQS Test");
        Assert.Equal("<policies>new</policies>", services.GetPolicyCacheFile());
        Assert.Equal("<policies>old</policies>", System.IO.File.ReadAllText(policyFile + ".bak"));
        System.IO.File.WriteAllText(policyFile, shippedPolicy);
        // Each of the four calls adds one maintainer line: setting the configuration, setting the
        // policy, restarting and updating, in that order. Every line carries this process's id
        // after -P and a delay of 5, including the two set calls, which are given no delay.
        services.RestartService("DQS Test", 5);
        services.UpdateService("DQS Test", "Updates");

        string pid = " -P " + System.Diagnostics.Process.GetCurrentProcess().Id + " ";
        Assert.Equal(new[]
        {
            "-C configUpdateRestart -A windowsService" + pid + "-N \"DQS Test\" -D 5",
            "-C simpleRestartOnly -A windowsService" + pid + "-N \"DQS Test\" -D 5",
            "-C simpleRestartOnly -A windowsService" + pid + "-N \"DQS Test\" -D 5",
            "-C fileUpdateRestart -A windowsService" + pid + "-N \"DQS Test\" -D 5 -U Updates",
        }, services.GetApplicationMaintainerLog().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
    }
}

public class LogTests
{
    private static readonly string baseFolder = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Runs once before any test here; the assertions rely on this configuration sending LogTests
    /// output to the log that GetLog reads and on setting up the Roll loggers.
    /// </summary>
    static LogTests()
    {
        log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(baseFolder, "DataQueryService.Tests.log4net")));
    }

    [Fact]
    public void LogAndItsRollsAreReturnedAndClearingKeepsLogging()
    {
        log4net.LogManager.GetLogger("LogTests").Info("before clearing");
        // Hand-written rolls stand beside the live log so that GetLog(true) has something to join.
        System.IO.File.WriteAllText(Path.Combine(baseFolder, "log.txt.1"), "first roll\n");
        System.IO.File.WriteAllText(Path.Combine(baseFolder, "log.txt.2"), "second roll\n");
        BRABENOServices services = BRABENOServices.Instance;

        Assert.Contains("before clearing", services.GetLog(false));
        // The pattern needs the highest roll first, each under a LOG n header padded with stars or
        // spaces, and the live log last as LOG 0.
        string all = services.GetLog(true);
        System.IO.File.Delete(Path.Combine(baseFolder, "log.txt.1"));
        System.IO.File.Delete(Path.Combine(baseFolder, "log.txt.2"));
        Assert.Matches(new Regex("LOG 2[* ]+\nsecond roll\n.*LOG 1[* ]+\nfirst roll\n.*LOG 0[* ]+\n.*before clearing", RegexOptions.Singleline), all);

        // After clearing, logging must go on: GetServerTime's own log line has to show up in the
        // emptied log.
        services.ClearLog();
        Assert.DoesNotContain("before clearing", services.GetLog(false));
        services.GetServerTime();
        Assert.Contains("Returning servertime", services.GetLog(false));
    }

    [Fact]
    public void PackageLogJoinsTheLogAndItsRolls()
    {
        log4net.LogManager.GetLogger("LogTests").Info("package log line");
        System.IO.File.WriteAllText(Path.Combine(baseFolder, "log.txt.1"), "package roll\n");

        // PackageLog must lay out the live log and its rolls just as the service's GetLog does.
        string all = CommModHelpers.PackageLog.GetLog(true);
        System.IO.File.Delete(Path.Combine(baseFolder, "log.txt.1"));
        Assert.Matches(new Regex("LOG 1[* ]+\npackage roll\n.*LOG 0[* ]+\n.*package log line", RegexOptions.Singleline), all);
    }

    [Fact]
    public void RollingPatternFileAppenderRollsIntoItsBackupsOrDeletes()
    {
        string folder = Path.Combine(baseFolder, "rolling");
        // Forty lines each push both files past their roll size: Roll.Two keeps exactly two
        // backups, while Roll.None keeps none and stays small.
        for (int i = 0; i < 40; i++)
        {
            log4net.LogManager.GetLogger("Roll.Two").Info("line " + i + " of the two backup log.");
            log4net.LogManager.GetLogger("Roll.None").Info("line " + i + " of the log without backups.");
        }

        Assert.Contains("line 39 ", System.IO.File.ReadAllText(Path.Combine(folder, "Roll.Two.log")));
        Assert.Contains("line ", System.IO.File.ReadAllText(Path.Combine(folder, "Roll.Two.log.2")));
        Assert.False(System.IO.File.Exists(Path.Combine(folder, "Roll.Two.log.3")));
        Assert.InRange(new FileInfo(Path.Combine(folder, "Roll.None.log")).Length, 1, 250);
        Assert.False(System.IO.File.Exists(Path.Combine(folder, "Roll.None.log.1")));
    }
}

public class FolderListingTests
{
    [Fact]
    public void BaseFolderIsListedFoldersFirstWithAssemblyInfo()
    {
        XmlDocument listing = new XmlDocument();
        // The listing starts with folders and gives each assembly an AssemblyInfo whose name
        // begins with the assembly name and its version; with false, no AssemblyInfo appears
        // anywhere.
        listing.LoadXml(BRABENOServices.Instance.GetFolderAndFileInfo(true));

        XmlElement root = listing.DocumentElement;
        Assert.Equal("folder", root.FirstChild.Name);
        Assert.NotNull(root.SelectSingleNode("folder[@label='DataConnections']/file[@label='ODBCDataConnection.dll']/AssemblyInfo[starts-with(@name, 'ODBCDataConnection, Version=')]"));
        Assert.Null(new XmlDocument { InnerXml = BRABENOServices.Instance.GetFolderAndFileInfo(false) }.SelectSingleNode("//AssemblyInfo"));
        // The server time must be six two-digit fields, for example 05-03-24 14:07:09.
        Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d$", BRABENOServices.Instance.GetServerTime());
    }

    [Fact]
    public void ReaderScansAgainAndListsANativeDllWithoutAssemblyInfo()
    {
        string folder = Path.Combine(Path.GetTempPath(), "dqs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A short file named .dll that is not an assembly must still be listed, only without
        // AssemblyInfo.
        File.WriteAllBytes(Path.Combine(folder, "native.dll"), new byte[] { 0x7f, 0x45, 0x4c, 0x46, 2, 1, 1 });
        FolderstructureReader.FolderReaderXML reader = new FolderstructureReader.FolderReaderXML();

        XmlDocument first = new XmlDocument { InnerXml = reader.GetFolderStructure(folder, true) };
        Assert.NotNull(first.SelectSingleNode("/myRoot/file[@label='native.dll' and not(AssemblyInfo)]"));
        // Scanning again with the same reader must list the file once, so nothing is carried over
        // from the first scan.
        XmlDocument second = new XmlDocument { InnerXml = reader.GetFolderStructure(folder, true) };
        Assert.Single(second.SelectNodes("/myRoot/file"));
    }
}
