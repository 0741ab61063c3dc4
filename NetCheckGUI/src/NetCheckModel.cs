/*
 * Runs three network checks in order on a BackgroundWorker's thread: ping, default gateway, then
 * name resolution. Progress goes out as 0, 1 and 2 before each check, and as GetProgressCount at
 * the end. Problems are collected in Messages rather than thrown. Cancellation is checked only
 * between the first and second check and between the second and third, so a running check always
 * finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NetCheck;

namespace NetCheckGUI
{
    /// <summary>
    /// ネットワーク検証の処理: Ping、デフォルトゲートウェイ、名前解決を順に確認します。
    /// </summary>
    public class NetCheckModel
    {
        private readonly List<NetCheckError> _messages = new List<NetCheckError>();

        /// <summary>
        /// 検証で集めたメッセージ。
        /// </summary>
        public List<NetCheckError> Messages
        {
            get { return _messages; }
        }

        public int GetProgressCount()
        {
            // Must match the steps Execute reports; 3 is also the final progress value.
            return 3;
        }

        public void Execute(BackgroundWorker bgWorker, DoWorkEventArgs e)
        {
            bgWorker.ReportProgress(0, "Pingを確認しています。");
            // AddMessage is passed in so the ping check can add its errors to Messages.
            new NetTestPing(AddMessage, bgWorker);
            if (Cancelled(bgWorker, e))
            {
                return;
            }

            bgWorker.ReportProgress(1, "デフォルトゲートウェイを確認しています。");
            // A machine without a default gateway address gets a message; the check still goes on.
            if (!GetGateway.GetGatewayAddress().Any())
            {
                AddMessage(new NetCheckError("デフォルトゲートウェイがありません。"));
            }
            if (Cancelled(bgWorker, e))
            {
                return;
            }

            bgWorker.ReportProgress(2, "名前解決を確認しています。");
            // The host to resolve comes from the application's settings.
            string hostName = Properties.Settings.Default.DnsCheckHostName;
            if (!Dns.DnsCheck(hostName))
            {
                AddMessage(new NetCheckError(hostName + " の名前解決に失敗しました。"));
            }
            bgWorker.ReportProgress(GetProgressCount(), "完了しました。");
        }

        private static bool Cancelled(BackgroundWorker bgWorker, DoWorkEventArgs e)
        {
            // Setting e.Cancel marks the worker's run as cancelled in its completion event.
            e.Cancel = bgWorker.CancellationPending;
            return e.Cancel;
        }

        private void AddMessage(NetCheckError error)
        {
            _messages.Add(error);
        }
    }
}
