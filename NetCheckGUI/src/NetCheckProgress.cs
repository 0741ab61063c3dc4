/*
 * Shows a fixed dialog that runs a NetCheckModel on a BackgroundWorker and mirrors its progress,
 * closing with OK or Cancel when the work ends. The worker is wired in the constructor and started
 * from the Shown event with the model as its argument. The model's Execute reports progress and
 * decides on cancellation, and the progress and completion handlers update the controls. After an
 * error the dialog stays open showing the error text until the button is pressed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NetCheckGUI
{
    /// <summary>
    /// Delegate for exception message.
    /// </summary>
    /// <param name="error">error message.</param>
    public delegate void DelegateAddMessage(NetCheck.NetCheckError error);

    internal delegate void MyDelegate(BackgroundWorker bgWorker, int progress);

    /// <summary>
    /// ネットワーク検証の処理中画面で使います。
    /// </summary>
    public partial class NetCheckProgress : Form
    {
        private BackgroundWorker _backgroundWorker;
        private NetCheckModel _netCheckModel;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="netCheckModel">使用するネットチェックモデル。</param>
        public NetCheckProgress(NetCheckModel netCheckModel)
        {
            // Must run first, because the following lines set properties on _progressBar, which it
            // creates.
            InitializeComponent();
            _netCheckModel = netCheckModel;

            // BackgroundWorkerクラスのインスタンスを作成する
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += new DoWorkEventHandler(this.BackgroundWorker_DoWork);
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(
                                                    this.BackgroundWorker_ProgressChanged);
            _backgroundWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(this.BackgroundWorker_RunWorkerCompleted);
            // ExitButton_Click relies on this, since CancelAsync throws InvalidOperationException
            // when cancellation support is off.
            _backgroundWorker.WorkerSupportsCancellation = true;
            _progressBar.Minimum = 0;
            // Reported progress is used as a raw bar value, not a percentage, so the model must
            // report values from 0 to GetProgressCount(); with a count of 8, reporting 4 fills
            // half the bar.
            _progressBar.Maximum = netCheckModel.GetProgressCount();
            _progressBar.Value = 0;

            // 進捗状況プロパティの有効化
            _backgroundWorker.WorkerReportsProgress = true;

        }

        /// <summary>
        /// ネットワーク検証モデル
        /// </summary>
        public NetCheckModel NetCheckModel
        {
            get { return _netCheckModel; }
        }

        #region イベント

        /// <summary>
        /// バックグラウンドで非同期での実行関数
        /// </summary>
        /// <param name="sender">イベント発生オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bgWorker = (BackgroundWorker)sender;

            // This is the same object as _netCheckModel, passed in by RunWorkerAsync. e goes on to
            // Execute so that it can set e.Cancel, which is what makes e.Cancelled true later.
            NetCheckModel netCheckModel = (NetCheckModel)e.Argument;
            netCheckModel.Execute(bgWorker, e);
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A value outside Minimum..Maximum makes ProgressBar throw
            // ArgumentOutOfRangeException, and UserState must be a string or null for the cast.
            _progressBar.Value = e.ProgressPercentage;
            _messageLabel.Text = (string)e.UserState;
        }

        /// <summary>
        /// バックグラウンド処理の終了時に実行する関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackgroundWorker_RunWorkerCompleted(object sender,
                                                            RunWorkerCompletedEventArgs e)
        {
            // エラーチェック
            if (e.Error != null)
            {
                // The form is not closed here, so the user reads the message and stack trace and
                // leaves through the button, which now reads 終了.
                _messageLabel.Font = new Font("MS UI Gothic", 9, FontStyle.Regular,
                                                                GraphicsUnit.Point, ((byte)(128)));
                _messageLabel.Text = "エラーが発生しました:" + e.Error.Message + e.Error.StackTrace;
                _progressBar.Visible = false;
                ExitButton.Text = "終了";
                return;
            }

            if (e.Cancelled)
            {
                _messageLabel.Text = "キャンセルされました。";
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else
            {
                _messageLabel.Text = "完了しました。";
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        #endregion
        #region コントロールイベント

        /// <summary>
        /// ボタンをクリックしたときの動作を定義
        /// </summary>
        /// <param name="sender">イベント送信オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void ExitButton_Click(object sender, EventArgs e)
        {
            // 非同期の実行の有無を調べる
            if (_backgroundWorker.IsBusy == true)
            {
                //キャンセルされていない場合は、キャンセルする
                _backgroundWorker.CancelAsync(); // キャンセル通知
            }
            else
            {
                // Reached when the worker is idle, as after an error; setting DialogResult on a
                // modally shown form closes it.
                DialogResult = DialogResult.Cancel;
            }
        }
        #endregion

        private void NetCheckProgressShown(object sender, EventArgs e)
        {
            // Starting here rather than in the constructor makes the dialog visible before any
            // progress arrives.
            _backgroundWorker.RunWorkerAsync(_netCheckModel);
        }
    }
}
