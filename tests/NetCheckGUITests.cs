/*
 * Tests the NetCheckGUI layer: NetCheckModel.Execute run through a BackgroundWorker, the text of
 * PingIpList, a failed name lookup, a pending cancel and the NetCheckProgress dialog. Each test
 * builds its own model and worker, so no run state is shared between tests.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetCheckGUI;
using Xunit;

// Runs inside the stand-in network of stubs/netns.sh, under Xvfb.
public class NetCheckGUITests
{
    /// <summary>
    /// Progress reporting and cancellation are both switched on because the tests listen to
    /// ProgressChanged and call CancelAsync.
    /// </summary>
    static BackgroundWorker NewWorker()
    {
        return new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
    }

    [Fact]
    public void ExecuteReportsPingsAndEndsAtProgressCount()
    {
        var model = new NetCheckModel();
        var worker = NewWorker();
        // The handler sets this event only when the reported percentage equals GetProgressCount,
        // the final step. The 60000 ms WaitOne makes the test fail instead of hanging if that step
        // never comes.
        var reachedEnd = new ManualResetEvent(false);
        worker.DoWork += (s, e) => model.Execute(worker, e);
        worker.ProgressChanged += (s, e) =>
        {
            if (e.ProgressPercentage == model.GetProgressCount())
            {
                reachedEnd.Set();
            }
        };
        worker.RunWorkerAsync();
        Assert.True(reachedEnd.WaitOne(60000));
        var report = Assert.Single(model.Messages).Message;
        Assert.Contains("veth-c", report);
        Assert.Contains("10.77.0.1(ゲートウェイIP) 送信 10 受信 10", report);
    }

    [Fact]
    public void PingListTextHoldsItsStatistics()
    {
        var list = new PingIpList("ゲートウェイIP");
        list.Add(System.Net.IPAddress.Parse("10.77.0.1"), NewWorker());
        Assert.Contains("= 10.77.0.1(ゲートウェイIP) 送信 10 受信 10", list.ToString());
    }

    [Fact]
    public void FailedLookupAddsAMessage()
    {
        // The host name is changed only in memory. Reload in the finally block restores the stored
        // settings for later tests.
        var settings = NetCheckGUI.Properties.Settings.Default;
        settings["DnsCheckHostName"] = "missing.netcheck.test";
        try
        {
            var model = new NetCheckModel();
            model.Execute(NewWorker(), new DoWorkEventArgs(null));
            Assert.Contains("missing.netcheck.test の名前解決に失敗しました。", model.Messages.Select(m => m.Message));
        }
        finally
        {
            settings.Reload();
        }
    }

    [Fact]
    public void PendingCancelStopsTheCheck()
    {
        var model = new NetCheckModel();
        var worker = NewWorker();
        var e = new DoWorkEventArgs(null);
        // Cancelling before Execute leaves CancellationPending already true when Execute starts,
        // so e.Cancel must be set and the single message must lack a full receive count.
        worker.CancelAsync();
        model.Execute(worker, e);
        Assert.True(e.Cancel);
        Assert.DoesNotContain("受信 10", model.Messages.Single().Message);
    }

    [Fact]
    public void ProgressDialogEndsWithOK()
    {
        var dialog = new NetCheckProgress(new NetCheckModel());
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.NotEmpty(dialog.NetCheckModel.Messages);
    }
}
