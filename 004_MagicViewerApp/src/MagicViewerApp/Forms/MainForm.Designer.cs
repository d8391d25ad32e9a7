namespace MagicViewerApp.Forms
{
    partial class MainForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolStrip DebugToolMenu;
        private System.Windows.Forms.ToolStripButton DebugButton;
        private System.Windows.Forms.ToolStripTextBox UrlTextBox;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripLabel UrlLabel;
        private System.Windows.Forms.ImageList TabImageList;
        private System.Windows.Forms.CustomTabControl TabBrowser;

        /// <summary>
        /// 使用されているリソースをすべてクリーンアップします。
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

        #region Windows Form デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.DebugToolMenu = new System.Windows.Forms.ToolStrip();
            this.DebugButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.UrlLabel = new System.Windows.Forms.ToolStripLabel();
            this.UrlTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.TabImageList = new System.Windows.Forms.ImageList(this.components);
            this.TabBrowser = new System.Windows.Forms.CustomTabControl();
            this.MainPanel.SuspendLayout();
            this.DebugToolMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainPanel
            // 
            this.MainPanel.Controls.Add(this.DebugToolMenu);
            this.MainPanel.Controls.Add(this.TabBrowser);
            // 
            // DebugToolMenu
            // 
            this.DebugToolMenu.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.DebugToolMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DebugButton,
            this.toolStripSeparator1,
            this.UrlLabel,
            this.UrlTextBox});
            this.DebugToolMenu.Location = new System.Drawing.Point(0, 0);
            this.DebugToolMenu.Name = "DebugToolMenu";
            this.DebugToolMenu.Size = new System.Drawing.Size(1021, 25);
            this.DebugToolMenu.TabIndex = 5;
            this.DebugToolMenu.Text = "toolStrip1";
            this.DebugToolMenu.Visible = false;
            // 
            // DebugButton
            // 
            this.DebugButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.DebugButton.Image = ((System.Drawing.Image)(resources.GetObject("DebugButton.Image")));
            this.DebugButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.DebugButton.Name = "DebugButton";
            this.DebugButton.Size = new System.Drawing.Size(47, 22);
            this.DebugButton.Text = "デバッグ";
            this.DebugButton.Click += new System.EventHandler(this.DebugButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // UrlLabel
            // 
            this.UrlLabel.Name = "UrlLabel";
            this.UrlLabel.Size = new System.Drawing.Size(28, 22);
            this.UrlLabel.Text = "URL";
            // 
            // UrlTextBox
            // 
            this.UrlTextBox.Font = new System.Drawing.Font("Yu Gothic UI", 9F);
            this.UrlTextBox.Name = "UrlTextBox";
            this.UrlTextBox.Size = new System.Drawing.Size(300, 25);
            this.UrlTextBox.Text = "localhost";
            this.UrlTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.UrlTextBox_KeyPress);
            // 
            // TabImageList
            // 
            this.TabImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TabImageList.ImageStream")));
            this.TabImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.TabImageList.Images.SetKeyName(0, "googlechrome_favi.png");
            this.TabImageList.Images.SetKeyName(1, "circle.png");
            this.TabImageList.Images.SetKeyName(2, "triangle.png");
            // 
            // TabBrowser
            // 
            this.TabBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TabBrowser.DisplayStyle = System.Windows.Forms.TabStyle.TabGlossy;
            this.TabBrowser.DisplayStyleProvider.BorderColor = System.Drawing.SystemColors.ControlDark;
            this.TabBrowser.DisplayStyleProvider.BorderColorHot = System.Drawing.SystemColors.ControlDark;
            this.TabBrowser.DisplayStyleProvider.BorderColorSelected = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(157)))), ((int)(((byte)(185)))));
            this.TabBrowser.DisplayStyleProvider.CloserColor = System.Drawing.Color.DarkGray;
            this.TabBrowser.DisplayStyleProvider.CloserColorActive = System.Drawing.Color.DimGray;
            this.TabBrowser.DisplayStyleProvider.FocusTrack = false;
            this.TabBrowser.DisplayStyleProvider.HotTrack = true;
            this.TabBrowser.DisplayStyleProvider.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.TabBrowser.DisplayStyleProvider.Opacity = 1F;
            this.TabBrowser.DisplayStyleProvider.Overlap = 7;
            this.TabBrowser.DisplayStyleProvider.Padding = new System.Drawing.Point(10, 3);
            this.TabBrowser.DisplayStyleProvider.Radius = 10;
            this.TabBrowser.DisplayStyleProvider.ShowTabCloser = true;
            this.TabBrowser.DisplayStyleProvider.TextColor = System.Drawing.SystemColors.ControlText;
            this.TabBrowser.DisplayStyleProvider.TextColorDisabled = System.Drawing.SystemColors.ControlDark;
            this.TabBrowser.DisplayStyleProvider.TextColorSelected = System.Drawing.SystemColors.ControlText;
            this.TabBrowser.HotTrack = true;
            this.TabBrowser.ImageList = this.TabImageList;
            this.TabBrowser.ItemSize = new System.Drawing.Size(90, 25);
            this.TabBrowser.Location = new System.Drawing.Point(0, 2);
            this.TabBrowser.Margin = new System.Windows.Forms.Padding(0);
            this.TabBrowser.Name = "TabBrowser";
            this.TabBrowser.SelectedIndex = 0;
            this.TabBrowser.Size = new System.Drawing.Size(1024, 726);
            this.TabBrowser.TabIndex = 6;
            this.TabBrowser.TabClosing += new System.EventHandler<System.Windows.Forms.TabControlCancelEventArgs>(this.TabBrowser_TabClosing);
            this.TabBrowser.TabClosed += new System.EventHandler<System.EventArgs>(this.TabBrowser_TabClosed);
            this.TabBrowser.SelectedIndexChanged += new System.EventHandler(this.TabBrowser_SelectedIndexChanged);
            this.TabBrowser.Deselecting += new System.Windows.Forms.TabControlCancelEventHandler(this.TabBrowser_Deselecting);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BaseMinHeight = 728;
            this.BaseMinWidth = 1024;
            this.CanResize = true;
            this.ClientSize = new System.Drawing.Size(1024, 728);
            this.CloseBox = true;
            this.ControlBox = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(48, 24, 48, 24);
            this.MinimumSize = new System.Drawing.Size(1024, 728);
            this.Name = "MainForm";
            this.Text = "エスビューア";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.MainPanel.ResumeLayout(false);
            this.MainPanel.PerformLayout();
            this.DebugToolMenu.ResumeLayout(false);
            this.DebugToolMenu.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
