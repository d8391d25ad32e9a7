/*
 * A single part row that toggles its checkbox on click and re-raises changes as its own
 * CheckedChanged, with itself as the sender. While ChaptersPanelState reports scrolling, row
 * clicks are ignored and checkbox changes are reverted.
 */
using System;
using System.Windows.Forms;
using MagicViewerCommon.Models;

namespace MagicViewerCommon.UserControls
{
    public partial class SelectPartCheckBox : UserControl
    {
        public SelectPartCheckBox()
        {
            InitializeComponent();
        }

        private void SelectPartCheckBox_Click(object sender, EventArgs e)
        {
            if (ChaptersPanelState.Instance.IsScrolling) { return; }

            Checked = !Checked;
        }

        private void PartCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (_isInternalChanging) return;

            _isInternalChanging = true;
            try
            {
                if (ChaptersPanelState.Instance.IsScrolling)
                {
                    // The flag makes this reverting change return at once, and the early return
                    // skips the notification.
                    PartCheckBox.Checked = !PartCheckBox.Checked;
                    return;
                }
            }
            finally
            {
                _isInternalChanging = false;
            }

            this.CheckedChanged?.Invoke(this, new EventArgs());
        }


    }
}
