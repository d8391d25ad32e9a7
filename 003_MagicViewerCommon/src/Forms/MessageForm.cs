/*
 * Builds a modal message box with an icon, a message and one or two buttons, and grows the form to
 * fit the text. Setting the message text in the constructor triggers MessageLabel_Resize, which
 * widens the info panel and the form. The constructor then adds any height increase.
 * IsInitializing stops that handler from acting until InitializeComponent has finished and
 * InitialLabelWidth has been captured.
 */
using System.Drawing;
using System.Windows.Forms;
using MagicViewerCommon;

namespace MagicViewerCommon.Forms
{
    public partial class MessageForm : BaseForm
    {
        private readonly string imageresPath = "C:\\Windows\\System32\\imageres.dll";
        public enum DialogType : int
        {
            Alert = 0,
            Confirm = 1
        }

        public enum IconType : int
        {
            /// <summary>
            /// These values are passed to Utils.GetIconImage as icon indices into the file at
            /// imageresPath.
            /// </summary>
            Information = 76,
            Warning = 79,
            Error = 93,
            Question = 94
        }

        public string OkButtonLabel {
            set {
                OkButton.Text = value;
            }
        }
        private int InitialLabelWidth;
        private bool IsInitializing = true;

        public MessageForm(DialogType type, string title, string message, IconType iconType, string cancelText = "いいえ", string okText = "はい")
        {
            InitializeComponent();
            // Cleared before the message is set so the Resize that the new text causes is handled.
            // InitialLabelWidth must be read here, before that Resize changes the width.
            IsInitializing = false;
            InitialLabelWidth = MessageLabel.Width;

            int initialLabelHeight = MessageLabel.Height;

            // メッセージ部分をコントロール設定
            MessageLabel.Text = message;

            // Example: the label's minimum height is 64, so a message that needs 90 px gives a
            // delta of 26 and the form grows by 26 px. Text that fits in 64 px leaves the form
            // unchanged.
            int delta = MessageLabel.Height - initialLabelHeight;
            if (delta > 0)
            {
                // ラベルが2行以上のときはフォームを上下に伸ばす
                Size = new Size(Width, Height + delta);
            }

            // アイコンコントロール設定
            IconPicture.Image = Utils.GetIconImage(imageresPath, (int)iconType, true).ToBitmap();

            // ボタン
            if (type == DialogType.Alert)
            {
                // In an alert the only button moves into the hidden cancel button's slot and
                // returns OK instead of the designer's Yes.
                CancelButton.Visible = false;
                OkButton.DialogResult = DialogResult.OK;
                OkButton.Location = CancelButton.Location;

                OkButton.Text = "OK";
            }
            else
            {
                OkButton.Text = okText;
            }

            CancelButton.Text = cancelText;
        }

        private void MessageForm_Load(object sender, System.EventArgs e)
        {
            // 初期アクティブコントロール
            ActiveControl = OkButton;
        }

        private void MessageLabel_Resize(object sender, System.EventArgs e)
        { 
            if (IsInitializing)
            {
                // イベントハンドラ登録前に処理されてしまうのでインスタンス化中はスキップ
                return;
            }
            // ラベルを2行以上にするとき
            int delta = (MessageLabel.Width - InitialLabelWidth);
            // Example: from a starting width of 210, a message that widens the label to 400 adds
            // 190 to both the panel and the form. The label's 600 px maximum width caps this delta
            // at 390.
            if (delta > 0)
            {
                InfoPanel.Width += delta;
                Width += delta;
            }
        }
    }
}
