using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    /// <summary>
    /// DVD（books.ini の Install 節）からインストールする教材を選ぶ
    /// </summary>
    public partial class SelectDvdTextbookForm : BaseForm
    {
        private readonly List<KeyValuePair<string, string>> _installSectionDataList;

        /// <summary>
        /// 選ばれた教材（Install 節の順）
        /// </summary>
        public List<KeyValuePair<string, string>> InstallBookList { get; private set; } = new List<KeyValuePair<string, string>>();

        public SelectDvdTextbookForm(List<KeyValuePair<string, string>> installSectionDataList)
        {
            InitializeComponent();
            _installSectionDataList = installSectionDataList;
            // Items are added in list order and all start checked, so CheckedListBox indices match
            // list indices.
            foreach (var data in installSectionDataList)
            {
                // 表示名がなければキー（教材のパス）を表示する
                BookListBox.Items.Add(string.IsNullOrEmpty(data.Value) ? data.Key : data.Value, true);
            }
            OkButton.Enabled = BookListBox.CheckedIndices.Count > 0;
        }

        private void BookListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck fires before the state changes, so CheckedIndices still holds the old
            // count.
            var count = BookListBox.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : -1);
            OkButton.Enabled = count > 0;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Sorting the indices keeps the Install section order whatever order the boxes were
            // checked in.
            InstallBookList = BookListBox.CheckedIndices.Cast<int>().OrderBy(index => index).Select(index => _installSectionDataList[index]).ToList();
            DialogResult = DialogResult.OK;
        }
    }
}
