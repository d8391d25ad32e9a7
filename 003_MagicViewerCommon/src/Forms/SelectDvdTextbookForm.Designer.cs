using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    partial class SelectDvdTextbookForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        private void InitializeComponent()
        {
            TitleLabel = new Label();
            BookListBox = new CheckedListBox();
            OkButton = new Button();
            CancelButton = new Button();
            MainPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainPanel
            // 
            MainPanel.BackColor = SystemColors.Window;
            MainPanel.BorderStyle = BorderStyle.FixedSingle;
            MainPanel.Controls.Add(TitleLabel);
            MainPanel.Controls.Add(BookListBox);
            MainPanel.Controls.Add(OkButton);
            MainPanel.Controls.Add(CancelButton);
            MainPanel.Size = new Size(480, 400);
            // 
            // TitleLabel
            // 
            TitleLabel.AutoSize = true;
            TitleLabel.Location = new Point(20, 20);
            TitleLabel.Name = "TitleLabel";
            TitleLabel.Text = "インストールする教材を選んでください。";
            // 
            // BookListBox
            // 
            BookListBox.CheckOnClick = true;
            BookListBox.Location = new Point(20, 50);
            BookListBox.Name = "BookListBox";
            BookListBox.Size = new Size(440, 290);
            BookListBox.TabIndex = 1;
            BookListBox.ItemCheck += BookListBox_ItemCheck;
            // 
            // OkButton
            // 
            OkButton.Location = new Point(304, 355);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 23);
            OkButton.TabIndex = 2;
            OkButton.Text = "インストール";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            // 
            // CancelButton
            // 
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Location = new Point(385, 355);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(75, 23);
            CancelButton.TabIndex = 3;
            CancelButton.Text = "キャンセル";
            CancelButton.UseVisualStyleBackColor = true;
            // 
            // SelectDvdTextbookForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 400);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SelectDvdTextbookForm";
            Text = "エスビューア";
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private Label TitleLabel;
        private CheckedListBox BookListBox;
        private Button OkButton;
        private Button CancelButton;
    }
}
