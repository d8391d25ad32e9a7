namespace MagicViewerCommon.Forms
{
    partial class SelectTextbookPartForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectTextbookPartForm));
            this.ButtonPanel = new System.Windows.Forms.Panel();
            this.SeparatorLineFooter = new System.Windows.Forms.Label();
            this.NoticeLabel = new System.Windows.Forms.Label();
            this.CancelButton = new System.Windows.Forms.Button();
            this.ExecuteButton = new System.Windows.Forms.Button();
            this.ChaptersPanel = new System.Windows.Forms.TableLayoutPanel();
            this.HeaderPanel = new System.Windows.Forms.Panel();
            this.SeparatorLineHeader = new System.Windows.Forms.Label();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.AllSelectCheck = new System.Windows.Forms.CheckBox();
            this.MainPanel.SuspendLayout();
            this.ButtonPanel.SuspendLayout();
            this.HeaderPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainPanel
            // 
            this.MainPanel.BackColor = System.Drawing.Color.White;
            this.MainPanel.Controls.Add(this.ChaptersPanel);
            this.MainPanel.Controls.Add(this.ButtonPanel);
            this.MainPanel.Controls.Add(this.HeaderPanel);
            this.MainPanel.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
            this.MainPanel.Size = new System.Drawing.Size(488, 598);
            // 
            // ButtonPanel
            // 
            this.ButtonPanel.Controls.Add(this.SeparatorLineFooter);
            this.ButtonPanel.Controls.Add(this.NoticeLabel);
            this.ButtonPanel.Controls.Add(this.CancelButton);
            this.ButtonPanel.Controls.Add(this.ExecuteButton);
            this.ButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ButtonPanel.Location = new System.Drawing.Point(10, 501);
            this.ButtonPanel.Name = "ButtonPanel";
            this.ButtonPanel.Size = new System.Drawing.Size(468, 97);
            this.ButtonPanel.TabIndex = 8;
            // 
            // SeparatorLineFooter
            // 
            this.SeparatorLineFooter.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.SeparatorLineFooter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SeparatorLineFooter.Location = new System.Drawing.Point(0, 12);
            this.SeparatorLineFooter.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineFooter.Name = "SeparatorLineFooter";
            this.SeparatorLineFooter.Size = new System.Drawing.Size(468, 2);
            this.SeparatorLineFooter.TabIndex = 13;
            // 
            // NoticeLabel
            // 
            this.NoticeLabel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            this.NoticeLabel.Location = new System.Drawing.Point(13, 22);
            this.NoticeLabel.Name = "NoticeLabel";
            this.NoticeLabel.Size = new System.Drawing.Size(446, 37);
            this.NoticeLabel.TabIndex = 2;
            this.NoticeLabel.Text = "※購入済の教材が表示されていない場合は、本棚に戻りログイン中のユーザーを確認してください。";
            this.NoticeLabel.Visible = false;
            // 
            // CancelButton
            // 
            this.CancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.CancelButton.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            this.CancelButton.Location = new System.Drawing.Point(370, 62);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(90, 26);
            this.CancelButton.TabIndex = 1;
            this.CancelButton.Text = "キャンセル";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ExecuteButton
            // 
            this.ExecuteButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.ExecuteButton.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            this.ExecuteButton.Location = new System.Drawing.Point(275, 62);
            this.ExecuteButton.Name = "ExecuteButton";
            this.ExecuteButton.Size = new System.Drawing.Size(90, 26);
            this.ExecuteButton.TabIndex = 0;
            this.ExecuteButton.Text = "インストール";
            this.ExecuteButton.UseVisualStyleBackColor = true;
            this.ExecuteButton.Click += new System.EventHandler(this.ExecuteButton_Click);
            // 
            // ChaptersPanel
            // 
            this.ChaptersPanel.AutoScroll = true;
            this.ChaptersPanel.AutoSize = true;
            this.ChaptersPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ChaptersPanel.ColumnCount = 1;
            this.ChaptersPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.ChaptersPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChaptersPanel.Location = new System.Drawing.Point(10, 81);
            this.ChaptersPanel.Margin = new System.Windows.Forms.Padding(0);
            this.ChaptersPanel.Name = "ChaptersPanel";
            this.ChaptersPanel.Padding = new System.Windows.Forms.Padding(0, 0, 20, 0);
            this.ChaptersPanel.RowCount = 1;
            this.ChaptersPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.ChaptersPanel.Size = new System.Drawing.Size(468, 420);
            this.ChaptersPanel.TabIndex = 9;
            this.ChaptersPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ChaptersPanel_MouseDown);
            this.ChaptersPanel.MouseLeave += new System.EventHandler(this.ChaptersPanel_MouseLeave);
            this.ChaptersPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ChaptersPanel_MouseMove);
            this.ChaptersPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ChaptersPanel_MouseUp);
            // 
            // HeaderPanel
            // 
            this.HeaderPanel.BackColor = System.Drawing.Color.White;
            this.HeaderPanel.Controls.Add(this.SeparatorLineHeader);
            this.HeaderPanel.Controls.Add(this.TitleLabel);
            this.HeaderPanel.Controls.Add(this.AllSelectCheck);
            this.HeaderPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.HeaderPanel.Location = new System.Drawing.Point(10, 0);
            this.HeaderPanel.Name = "HeaderPanel";
            this.HeaderPanel.Size = new System.Drawing.Size(468, 81);
            this.HeaderPanel.TabIndex = 12;
            // 
            // SeparatorLineHeader
            // 
            this.SeparatorLineHeader.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.SeparatorLineHeader.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SeparatorLineHeader.Location = new System.Drawing.Point(0, 68);
            this.SeparatorLineHeader.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineHeader.Name = "SeparatorLineHeader";
            this.SeparatorLineHeader.Size = new System.Drawing.Size(468, 2);
            this.SeparatorLineHeader.TabIndex = 15;
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("メイリオ", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            this.TitleLabel.Location = new System.Drawing.Point(0, 9);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(183, 28);
            this.TitleLabel.TabIndex = 14;
            this.TitleLabel.Text = "教材のインストール";
            // 
            // AllSelectCheck
            // 
            this.AllSelectCheck.AutoSize = true;
            this.AllSelectCheck.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            this.AllSelectCheck.Location = new System.Drawing.Point(16, 44);
            this.AllSelectCheck.Name = "AllSelectCheck";
            this.AllSelectCheck.Size = new System.Drawing.Size(104, 27);
            this.AllSelectCheck.TabIndex = 13;
            this.AllSelectCheck.Text = "すべて選択";
            this.AllSelectCheck.UseVisualStyleBackColor = true;
            this.AllSelectCheck.CheckedChanged += new System.EventHandler(this.AllSelectCheck_CheckedChanged);
            // 
            // SelectTextbookPartForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(488, 598);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(490, 720);
            this.MinimizeBox = false;
            this.Name = "SelectTextbookPartForm";
            this.Shown += new System.EventHandler(this.SelectTextbookPartForm_Shown);
            WhenDpiChangedSupported(() => this.DpiChanged += new System.Windows.Forms.DpiChangedEventHandler(this.SelectTextbookPartForm_DpiChanged));
            this.MainPanel.ResumeLayout(false);
            this.MainPanel.PerformLayout();
            this.ButtonPanel.ResumeLayout(false);
            this.HeaderPanel.ResumeLayout(false);
            this.HeaderPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel ButtonPanel;
        private new System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Button ExecuteButton;
        private System.Windows.Forms.TableLayoutPanel ChaptersPanel;
        private System.Windows.Forms.Label NoticeLabel;
        private System.Windows.Forms.Panel HeaderPanel;
        private System.Windows.Forms.CheckBox AllSelectCheck;
        private System.Windows.Forms.Label SeparatorLineFooter;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label SeparatorLineHeader;
    }
}
