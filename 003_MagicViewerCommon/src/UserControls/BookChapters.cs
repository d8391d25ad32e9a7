/*
 * A collapsible group that keeps one book title checkbox in step with a panel of part checkboxes.
 * Parts added through AddCheckbox land in PartPanel, whose ControlAdded handler gives each part a
 * row and subscribes to it. Changes made on either side are re-raised as this control's
 * CheckedChanged, and the shared _isInternalChanging flag stops the title and part handlers from
 * re-entering each other. Clicking the background or an icon toggles PartPanel, unless
 * ChaptersPanelState reports scrolling.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MagicViewerCommon.Models;

namespace MagicViewerCommon.UserControls
{
    public partial class BookChapters : UserControl
    {
        public BookChapters()
        {
            InitializeComponent();
            // Flips the opened icon's image in place, then hides it so the closed icon shows
            // first, matching PartPanel being hidden by default.
            this.picOpened.Image.RotateFlip(RotateFlipType.Rotate180FlipNone);
            this.picOpened.Visible = false;
        }

        private void PartPanel_ControlAdded(object sender, ControlEventArgs e)
        {
            var target = e.Control as SelectPartCheckBox;

            target.CheckedChanged += SelectPartCheckedChanged;

            // The first part reuses the designer's single row; each later part adds an AutoSize
            // row and resyncs RowCount, so the third part lands in row 2.
            var height = e.Control.Height + e.Control.Margin.Top + e.Control.Margin.Bottom;
            if (PartPanel.Controls.Count > 1)
            {
                PartPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize, height));
                PartPanel.RowCount = PartPanel.RowStyles.Count;
            }
            PartPanel.SetRow(e.Control, PartPanel.RowCount - 1);
        }

        public string BookId { get; set; }
        public string BookTitle { 
            get
            {
                return BookNameLabel.Text;
            }
            set
            {
                BookNameLabel.Text = Utils.TrimWidth(value, 0, BOOK_NAME_MAX_WIDTH, "...");
            }
        }
        public bool IsChecked {
            get { return BookTitleCheck.CheckState == CheckState.Checked; }
        }

        public List<SelectPartCheckBox> PartCheckboxes
        {
            get
            {
                return PartPanel.Controls.Cast<Control>().Where(control => control is SelectPartCheckBox).Cast<SelectPartCheckBox>().ToList();
            }
        }
        const int BOOK_NAME_MAX_WIDTH = 22;
        private bool _isInternalChanging = false;

        /// <summary>
        /// All parts checked gives Checked, and so do zero parts, because All is true on an empty
        /// list. Otherwise, if every enabled part is unchecked, the result is Unchecked; anything
        /// else is Indeterminate.
        /// </summary>
        private void SelectPartCheckedChanged(object sender, EventArgs e)
        {
            if (_isInternalChanging) return;

            try
            {
                _isInternalChanging = true;
                var isSelectedAll = PartCheckboxes.All(checkbox => checkbox.Checked);
                var isUnSelectedAll = PartCheckboxes.All(checkbox => checkbox.Checked == false || checkbox.Enabled == false);
                if (isSelectedAll) 
                {
                    BookTitleCheck.Checked = true;
                    BookTitleCheck.CheckState = CheckState.Checked;
                }
                else if (isUnSelectedAll)
                {
                    BookTitleCheck.Checked = false;
                    BookTitleCheck.CheckState = CheckState.Unchecked;
                }
                else
                {
                    BookTitleCheck.Checked = false;
                    BookTitleCheck.CheckState = CheckState.Indeterminate;
                }

                CheckedChanged?.Invoke(sender, e);
            }
            finally
            {
                _isInternalChanging = false;
            }
        }

        private void BookNameLabel_Click(object sender, EventArgs e)
        {
            BookTitleCheck.Checked = !BookTitleCheck.Checked;
        }

        private void BookTitleCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (_isInternalChanging) return;

            try
            {
                _isInternalChanging = true;
                // While scrolling, the toggle is undone; the flag is still set, so the reverting
                // change returns at once.
                if (ChaptersPanelState.Instance.IsScrolling)
                {
                    BookTitleCheck.Checked = !BookTitleCheck.Checked;
                    return;
                }

                // Each part's change re-enters SelectPartCheckedChanged, which returns immediately
                // because the flag is set.
                foreach (var p in this.PartCheckboxes)
                {
                    if (p.Enabled)
                        p.Checked = this.BookTitleCheck.Checked;
                }
                CheckedChanged?.Invoke(sender, e);
            }
            finally
            {
                _isInternalChanging = false;
            }
        }

        public void ChangeBookTitleCheck(bool check)
        {
            // An Indeterminate checkbox already reports Checked as true, so setting true alone
            // would raise no event. Going through false first makes both steps fire and pushes the
            // state to the parts.
            if ( BookTitleCheck.CheckState == CheckState.Indeterminate && check)
            {
                BookTitleCheck.Checked = !check;
            }

            BookTitleCheck.Checked = check;
        }

        public void SetBookOpen(bool isOpen)
        {
            this.picOpened.Visible = isOpen;
            this.picClosed.Visible = !isOpen;
            this.PartPanel.Visible = isOpen;
        }

        public event EventHandler CheckedChanged;

        public void AddCheckbox(SelectPartCheckBox checkbox)
        {
            this.PartPanel.Controls.Add(checkbox);
        }

        private void BookOpenLink_Click(object sender, EventArgs e)
        {
            ToggleBookOpenLink();
        }

        private void BookNameBackground_Click(object sender, EventArgs e)
        {
            ToggleBookOpenLink();
        }

        private void ToggleBookOpenLink()
        {
            if (ChaptersPanelState.Instance.IsScrolling) { return; }
            picOpened.Visible = !PartPanel.Visible;
            picClosed.Visible = PartPanel.Visible;
            PartPanel.Visible = !PartPanel.Visible;
        }

        private void picOpened_Click(object sender, EventArgs e)
        {
            ToggleBookOpenLink();
        }

        private void picClosed_Click(object sender, EventArgs e)
        {
            ToggleBookOpenLink();
        }
    }
}
