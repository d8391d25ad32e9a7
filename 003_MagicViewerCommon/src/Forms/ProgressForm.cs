/*
 * Shows a progress dialog that runs a caller-supplied Action on a background task once the form
 * loads, and displays the progress that this work reports back through IProgress. Report updates
 * the bar and labels, and it closes the form when it receives a Completed or Cancelled state. An
 * exception thrown by the Action is kept in Exception and also closes the form. Cancellation is
 * cooperative: the cancel button only signals CancelToken, and the Action must watch that token
 * itself.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MagicViewerCommon;
using MagicViewerCommon.Extensions;

namespace MagicViewerCommon.Forms
{
    public partial class ProgressForm : BaseForm, IProgress<ProgressInfo>
    {
        public bool AutoClose { get; set; }
        /// <summary>
        /// Write-only from outside. When it is left null the form opens but starts no work.
        /// </summary>
        public Action<ProgressInfo> Action { private get; set; }

        public Exception Exception { get; private set; }

        /// <summary>
        /// Check this after the dialog closes to tell an Action failure from a normal end.
        /// </summary>
        public bool WasErrorOccurred => Exception != null;

        public CancellationToken CancelToken => _cancelSource.Token;
        public bool IsCancelled => _cancelSource.IsCancellationRequested;
        private CancellationTokenSource _cancelSource;

        public bool Cancellable
        {
            get { return CancelButton.Visible; }
            set { CancelButton.Visible = value; }
        }

        public ProgressForm(string message = "")
        {
            InitializeComponent();
            _cancelSource = new CancellationTokenSource();

            // 初期値
            ProgressLabel.Text = message;
            DetailsLabel.Text = string.Empty;
            TitleLabel.Text = string.Empty;
        }

        // フォームロード後に実行する
        private void ProgressForm_Load(object sender, EventArgs e)
        {
            if (Action == null)
            {
                return;
            }

            // 処理をTaskで実行
            Task.Factory.StartNew(() =>
            {
                // The form never reads this object back. Progress appears only when the Action
                // passes a ProgressInfo to Report.
                var info = new ProgressInfo();
                try
                {
                    this.Action(info);
                }
                catch (Exception exc)
                {
                    // An AggregateException is reduced to its first inner exception so callers see
                    // the underlying error. Close is marshalled through InvokeIfRequired because
                    // this catch runs on the worker task.
                    Exception = (exc is AggregateException) ? exc.InnerException : exc;
                    this.InvokeIfRequired(() =>
                    {
                        Close();
                    });
                }
            });
        }

        // Dpiが変更されたら
        private void ProgressForm_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            AdjustFormSize();
        }

        // 進捗通知
        public void Report(ProgressInfo progress)
        {
            // スレッド制御を行う
            this.InvokeIfRequired(() =>
            {
                // メインスレッドで実行
                ProgressBar.SetValue(progress.Value);
                // The cancel button stays usable only while Value is below 100. For example, a
                // report of 100 disables it even while State is still Working.
                this.CancelButton.Enabled = (progress.Value < 100);

                switch (progress.State)
                {
                    case ProgressInfo.ProgressState.Completed:
                        // With AutoClose false the user sees the message in a modal box before the
                        // form closes. With true the form closes without a message.
                        if (!AutoClose)
                        {
                            Utils.ShowInfoMessage(progress.Message, "完了");
                        }
                        Close();
                        break;

                    case ProgressInfo.ProgressState.Cancelled:
                        if (!AutoClose)
                        {
                            Utils.ShowWarningMessage(progress.Message, "キャンセル");
                        }
                        Close();
                        break;

                    default:
                        // 表示更新
                        TitleLabel.Text = progress.Title;
                        ProgressLabel.Text = progress.Message;
                        ProgressLabel2.Text = progress.Message2;
                        DetailsLabel.Text = progress.Details;

                        double dpi = Utils.GetScreenDpiByForm(this);

                        // There are three layouts. With no Title and no Message2 the designer
                        // positions are kept. With Message2 alone, a second line is added below
                        // ProgressLabel. With any Title, every row moves down under TitleLabel,
                        // whether or not Message2 is set.
                        if (progress.Title == null && progress.Message2 == null)
                        {
                            ProgressLabel.Location = GetPointWithDpi(13, 16, dpi);
                            DetailsLabel.Location = GetPointWithDpi(13, 41, dpi);
                            ProgressBar.Location = GetPointWithDpi(15, 67, dpi);
                        }
                        else if (progress.Title == null && progress.Message2 != null)
                        {
                            ProgressLabel.Location = GetPointWithDpi(13, 9, dpi);
                            ProgressLabel2.Location = GetPointWithDpi(13, 29, dpi);
                            DetailsLabel.Location = GetPointWithDpi(13, 47, dpi);
                            ProgressBar.Location = GetPointWithDpi(15, 73, dpi);
                        } else
                        {
                            ProgressLabel.Location = GetPointWithDpi(13, 39, dpi);
                            ProgressLabel2.Location = GetPointWithDpi(13, 59, dpi);
                            DetailsLabel.Location = GetPointWithDpi(13, 80, dpi);
                            ProgressBar.Location = GetPointWithDpi(15, 103, dpi);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Scales coordinates designed at 96 dpi to the current dpi and truncates the result. For
        /// example, at 144 dpi (13, 39) becomes (19, 58), from 19.5 and 58.5.
        /// </summary>
        private Point GetPointWithDpi(int x, int y, double dpi)
        {
            return new Point((int)(x * dpi / 96), (int)(y * dpi / 96));

        }

        // キャンセルボタン押下
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Disabled at once so repeated clicks do nothing more. The form stays open until the
            // Action reports Cancelled or throws.
            CancelButton.Enabled = false;
            _cancelSource.Cancel();
        }

        // フォームのサイズを調整する
        private void AdjustFormSize()
        {
            // The bar's left offset is used as the margin on each side. At design size, 15 + 402 +
            // 15 gives a width of 432, and 137 + 30 + 15 gives a height of 182.
            int margin = ProgressBar.Location.X;

            // サイズ調整
            ClientSize = new Size(
                (ProgressBar.Width + (margin * 2)),
                (CancelButton.Location.Y + CancelButton.Height + margin));
        }
    }
}
