/*
 * A single book row whose inner checkbox is toggled by clicking either its label or the control
 * itself. Every change is re-raised as this control's CheckedChanged, with the inner checkbox as
 * the sender.
 */
using System;
using System.Windows.Forms;

namespace MagicViewerCommon.UserControls
{
    public partial class SelectBookCheckBox : UserControl
    {
        public SelectBookCheckBox()
        {
            InitializeComponent();
        }

        private void BookNameLabel_Click(object sender, EventArgs e)
        {
            BookTitleCheck.Checked = !BookTitleCheck.Checked;
        }

        private void SelectBookCheckBox_Click(object sender, EventArgs e)
        {
            Checked = !Checked;
        }

        public void ChangeBookTitleCheck(bool check)
        {
            BookTitleCheck.Checked = check;
        }

        private void BookTitleCheck_CheckedChanged(object sender, EventArgs e)
        {
            CheckedChanged?.Invoke(sender, e);
        }


    }
}
