/*
 * Drives the service's ProjectInstaller end to end in this process. Answer starts a helper thread
 * that waits for a dialog type to appear, fills its controls by name and clicks a button on the
 * form's own thread. Install meanwhile runs on a separate thread with a 60-second limit. The tests
 * check that the answers reach both the copied DataQueryService.exe.config and
 * wse3policyCache.config, that Cancel and a failing configuration edit abort the install, and that
 * XmlConfigManipulator reads and writes the shipped files. The Answer calls must come before
 * Install, because Install does not return while a dialog is open.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DataQueryService;
using DataQueryService.Installer;
using Xunit;

/// <summary>
/// The service's installer on the display that DISPLAY names (Xvfb), run in this process as
/// installutil runs it, in a copy of the service's build folder with its shipped configuration; the
/// dialogs are answered from another thread, as a user answers them.
/// </summary>
public class InstallerTests
{
    /// <summary>
    /// Waits for the dialog of type T to be shown, then fills it and presses a button on its thread.
    /// </summary>
    private static void Answer<T>(Action<Form> answer) where T : Form
    {
        new Thread(() =>
        {
            Form form = null;
            // Polls every 100 ms for up to 300 tries, about 30 seconds. It takes only a visible
            // form whose handle exists, because Invoke needs a created handle.
            for (int i = 0; i < 300 && form == null; i++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.IsHandleCreated);
            }
            // Invoke runs the answer on the form's UI thread, where its controls may be changed
            // and its button clicked.
            form.Invoke((MethodInvoker)(() => answer(form)));
        }) { IsBackground = true }.Start();
    }

    private static Control Find(Form form, string name)
    {
        // The search includes nested controls. Single fails the test if the name is missing or
        // appears more than once.
        return form.Controls.Find(name, true).Single();
    }

    /// <summary>
    /// Runs Install on a thread of its own, so that a dialog nobody answers fails the test.
    /// </summary>
    private static void Install(ProjectInstaller installer)
    {
        Exception error = null;
        Thread thread = new Thread(() =>
        {
            // The exception is caught here so that it reaches the test thread, where Assert.Throws
            // can see it.
            try { installer.Install(new Hashtable()); } catch (Exception ex) { error = ex; }
        }) { IsBackground = true };
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "Install still waits for a dialog");
        if (error != null)
        {
            // Rethrowing keeps the exception's type, which the failure tests check.
            throw error;
        }
    }

    private static string Value(string file, string xpath)
    {
        XmlDocument document = new XmlDocument();
        document.Load(file);
        // InnerText works for both element and attribute paths, because an attribute node's
        // InnerText is its value.
        return document.SelectSingleNode(xpath).InnerText;
    }

    [Fact]
    public void InstallWritesTheAnswersIntoBothFiles()
    {
        // The no-op edit leaves the copied configuration exactly as shipped.
        string folder = ServiceProcess.Copy(unchanged => { });
        // Both answers are queued before Install starts. Each helper waits until its own dialog
        // type is shown, so the order in which the dialogs appear does not matter.
        Answer<EconomicSystemIntegrationSelecterDialog>(form =>
        {
            ((ComboBox)Find(form, "economicSystemComboBox")).SelectedItem = DatasourceTypes.C5;
            Find(form, "filenameTextBox").Text = "C5W64.exe";
            Find(form, "installdirTextBox").Text = "/opt/c5";
            Find(form, "databaseNameTextBox").Text = "FIRMA1";
            ((CheckBox)Find(form, "useNetworkshareCheckBox")).Checked = true;
            Find(form, "networkshareNameTextBox").Text = "//fileserver/c5";
            ((Button)Find(form, "okButton")).PerformClick();
        });
        Answer<PasswordDialog>(form =>
        {
            Find(form, "usernameTextBox").Text = "c5svc";
            Find(form, "passwordTextBox").Text = "Pw-123";
            ((Button)Find(form, "okButton")).PerformClick();
        });
        ProjectInstaller installer = new ProjectInstaller();
        // Without a leading "/": Mono's InstallContext keeps it in the parameter's name.
        installer.Context = new InstallContext(null, new[] { "assemblypath=" + Path.Combine(folder, "DataQueryService.exe") });
        Install(installer);

        string config = Path.Combine(folder, "DataQueryService.exe.config");
        // This is a format template for the keys under C5XALDataConnection. For example,
        // "Executable" gives //C5XALDataConnection/Settings/add[@key='Executable']/@value.
        string c5 = "//C5XALDataConnection/Settings/add[@key='{0}']/@value";
        Assert.Equal("C5W64.exe", Value(config, string.Format(c5, "Executable")));
        Assert.Equal("/opt/c5", Value(config, string.Format(c5, "DefaultC5InstallDir")));
        Assert.Equal("true", Value(config, string.Format(c5, "MapNetworkDrive")));
        Assert.Equal("//fileserver/c5", Value(config, string.Format(c5, "NetworkShare")));
        Assert.Equal("FIRMA1", Value(config, "//C5UserSettings/add[@key='C5AccountingName']/@value"));
        Assert.Equal("dorvetix", Value(config, "//C5UserSettings/add[@key='RunAsUser']/@value"));
        Assert.Equal("false", Value(config, "//receiver/sendDisconnectedMail"));
        Assert.Equal("c5svc", Value(config, "//clientProviders/provider/securityProviderData/@username"));
        Assert.Equal("Pw-123", Value(config, "//clientProviders/provider/securityProviderData/@password"));
        Assert.Equal("c5svc", Value(config, "//DefaultSendSettings/add[@key='displayname']/@value"));
        // The same username and password must also reach the clientToken in the policy cache file,
        // not just the exe configuration.
        string policy = Path.Combine(folder, "wse3policyCache.config");
        Assert.Equal("c5svc", Value(policy, "//clientToken/username/@username"));
        Assert.Equal("Pw-123", Value(policy, "//clientToken/username/@password"));
    }

    /// <summary>
    /// Without a Context, as Mono's installutil runs the installer.
    /// </summary>
    [Fact]
    public void CancelAbortsTheInstallWithItsMessage()
    {
        // Only the first dialog is answered. If Cancel let the install go on to the password
        // dialog, Install would hit its timeout and the test would fail.
        Answer<EconomicSystemIntegrationSelecterDialog>(form => ((Button)Find(form, "cancelButton")).PerformClick());
        InstallException ex = Assert.Throws<InstallException>(() => Install(new ProjectInstaller()));
        Assert.Equal("Installationen er afbrudt af bruger: Installation aborted by user", ex.Message);
    }

    [Fact]
    public void AConfigurationEditThatFailsFailsTheInstall()
    {
        // Removes the element that receives the credentials, so writing them has to fail the whole
        // install with ConfigurationErrorsException.
        string folder = ServiceProcess.Copy(config =>
        {
            XmlNode data = config.SelectSingleNode("//clientProviders/provider/securityProviderData");
            data.ParentNode.RemoveChild(data);
        });
        // Pressing OK with the dialogs' default values is enough to reach the failing
        // configuration edit.
        Answer<EconomicSystemIntegrationSelecterDialog>(form => ((Button)Find(form, "okButton")).PerformClick());
        Answer<PasswordDialog>(form => ((Button)Find(form, "okButton")).PerformClick());
        ProjectInstaller installer = new ProjectInstaller();
        installer.Context = new InstallContext(null, new[] { "assemblypath=" + Path.Combine(folder, "DataQueryService.exe") });
        Assert.Throws<System.Configuration.ConfigurationErrorsException>(() => Install(installer));
    }

    [Fact]
    public void ManipulatorReadsAndWritesTheShippedFiles()
    {
        string folder = ServiceProcess.Copy(unchanged => { });
        string policy = Path.Combine(folder, "wse3policyCache.config");
        // The bytes are kept to show that setting only the port and service name leaves the policy
        // file untouched.
        byte[] shippedPolicy = File.ReadAllBytes(policy);
        XmlConfigManipulator cm = new XmlConfigManipulator(folder);
        // These are the shipped defaults: port 0, an empty service name and the dqs credentials.
        Assert.Equal("0", cm.GetInPort());
        Assert.Equal("", cm.GetServicename());
        Assert.Equal("dqs", cm.GetUsername());
        Assert.Equal("dqs_secret", cm.GetPassword());
        cm.SetInPort("9200");
        cm.SetServicename("svc");
        cm.WriteToDisk();
        Assert.Equal(shippedPolicy, File.ReadAllBytes(policy));

        // A new manipulator reads the files again, so these asserts prove the values reached disk.
        cm = new XmlConfigManipulator(folder);
        Assert.Equal("9200", cm.GetInPort());
        Assert.Equal("svc", cm.GetServicename());
        cm.SetUserCredentials("u1", "p1");
        cm.WriteToDisk();
        cm = new XmlConfigManipulator(folder);
        Assert.Equal("u1", cm.GetUsername());
        Assert.Equal("p1", cm.GetPassword());
        // Unlike the port and name setters, SetUserCredentials also rewrites the policy file.
        Assert.Equal("u1", Value(policy, "//clientToken/username/@username"));
    }
}
