using MagicViewerCommon.Extensions;
using System.Windows.Forms;

namespace MagicViewerApp.Forms
{
    /// <summary>
    /// バインダから開くファイル選択ダイアログ
    /// </summary>
    public partial class MainForm
    {
        /// <summary>
        /// ファイルを選ぶ。選ばなければ空文字
        /// </summary>
        public string OpenLocalFileDialog()
        {
            return OpenTextbookFileDialog("すべてのファイル (*.*)|*.*", false);
        }

        public string OpenTextbookFileDialog(string filter, bool multiselect)
        {
            string path = "";
            this.InvokeIfRequired(() =>
            {
                using (var dialog = new OpenFileDialog { Filter = filter, Multiselect = multiselect })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        path = dialog.FileName;
                    }
                }
            });
            return path;
        }

        /// <summary>
        /// 編集した書類の保存先を選ぶ。選ばなければ空文字
        /// </summary>
        public string OpenEditBookSaveFileDialog(string fileName, string extension)
        {
            string path = "";
            this.InvokeIfRequired(() =>
            {
                using (var dialog = new SaveFileDialog { FileName = fileName, DefaultExt = extension, Filter = extension + " ファイル|*." + extension })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        path = dialog.FileName;
                    }
                }
            });
            return path;
        }

        /// <summary>
        /// 読み込む書類を選ぶ。選ばなければ空文字
        /// </summary>
        public string OpenEditBookLoadFileDialog()
        {
            return OpenTextbookFileDialog("すべてのファイル (*.*)|*.*", false);
        }
    }
}
