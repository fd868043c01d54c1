using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BRABENOAdmin;
using Xunit;

/// <summary>
/// The admin window on the display that DISPLAY names (Xvfb): Mono has no ServiceController, so
/// no service is found and Start says so in the info box.
/// </summary>
public class AdminTests
{
    [Fact]
    public void StartWithoutTheServiceSaysSoInTheInfoBox()
    {
        MainForm form = null;
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread ui = new Thread(() =>
        {
            form = new MainForm();
            form.Shown += (s, e) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(TimeSpan.FromSeconds(30)));

        form.Invoke((MethodInvoker)(() => form.Controls.OfType<Button>().Single(b => b.Text == "Start").PerformClick()));
        string text = "";
        for (int i = 0; i < 100 && text == ""; i++)
        {
            Thread.Sleep(100);
            text = (string)form.Invoke((Func<string>)(() => InfoBoxLogger.Instance.TextBox.Text));
        }
        form.Invoke((MethodInvoker)form.Close);
        ui.Join();
        Assert.Equal("Servicenavn ikke fundet i registreringsdatabase.\r\n", text);
    }
}
