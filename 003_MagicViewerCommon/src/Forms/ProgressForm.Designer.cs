namespace MagicViewerCommon.Forms
{
    partial class ProgressForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.Windows.Forms.ProgressBar ProgressBar;

        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Label DetailsLabel;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label ProgressLabel;
        private System.Windows.Forms.Label ProgressLabel2;

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));
            ProgressBar = new System.Windows.Forms.ProgressBar();
            CancelButton = new System.Windows.Forms.Button();
            DetailsLabel = new System.Windows.Forms.Label();
            ProgressLabel = new System.Windows.Forms.Label();
            TitleLabel = new System.Windows.Forms.Label();
            ProgressLabel2 = new System.Windows.Forms.Label();
            MainPanel.SuspendLayout();
            SuspendLayout();
            // 
            // base.MainPanel
            // 
            MainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            MainPanel.Controls.Add(DetailsLabel);
            MainPanel.Controls.Add(TitleLabel);
            MainPanel.Controls.Add(ProgressLabel);
            MainPanel.Controls.Add(ProgressBar);
            MainPanel.Controls.Add(CancelButton);
            MainPanel.Controls.Add(ProgressLabel2);
            MainPanel.Size = new System.Drawing.Size(430, 180);
            // 
            // ProgressBar
            //
            ProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            ProgressBar.Location = new System.Drawing.Point(15, 67);
            ProgressBar.Name = "ProgressBar";
            ProgressBar.Size = new System.Drawing.Size(402, 25);
            ProgressBar.TabIndex = 0;
            // 
            // CancelButton
            //
            CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
            CancelButton.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            CancelButton.Location = new System.Drawing.Point(328, 137);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new System.Drawing.Size(89, 30);
            CancelButton.TabIndex = 1;
            CancelButton.Text = "キャンセル";
            CancelButton.UseVisualStyleBackColor = true;
            CancelButton.Click += new System.EventHandler(CancelButton_Click);
            // 
            // DetailsLabel
            //
            DetailsLabel.AutoSize = true;
            DetailsLabel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            DetailsLabel.Location = new System.Drawing.Point(13, 41);
            DetailsLabel.Name = "DetailsLabel";
            DetailsLabel.Size = new System.Drawing.Size(79, 18);
            DetailsLabel.TabIndex = 3;
            DetailsLabel.Text = "DetailsLabel";
            // 
            // ProgressLabel
            //
            ProgressLabel.AutoSize = true;
            ProgressLabel.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            ProgressLabel.Location = new System.Drawing.Point(13, 16);
            ProgressLabel.Name = "ProgressLabel";
            ProgressLabel.Size = new System.Drawing.Size(89, 18);
            ProgressLabel.TabIndex = 2;
            ProgressLabel.Text = "ProgressLabel";
            // 
            // TitleLabel
            //
            TitleLabel.AutoSize = true;
            TitleLabel.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            TitleLabel.Location = new System.Drawing.Point(13, 13);
            TitleLabel.Name = "TitleLabel";
            TitleLabel.Size = new System.Drawing.Size(84, 24);
            TitleLabel.TabIndex = 4;
            TitleLabel.Text = "TitleLabel";
            // 
            // ProgressLabel2
            //
            ProgressLabel2.AutoSize = true;
            ProgressLabel2.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            ProgressLabel2.Location = new System.Drawing.Point(13, 16);
            ProgressLabel2.Name = "ProgressLabel2";
            ProgressLabel2.Size = new System.Drawing.Size(96, 18);
            ProgressLabel2.TabIndex = 5;
            ProgressLabel2.Text = "ProgressLabel2";
            // 
            // ProgressForm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(430, 180);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ProgressForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "エスビューア";
            Load += new System.EventHandler(ProgressForm_Load);
            WhenDpiChangedSupported(() => DpiChanged += ProgressForm_DpiChanged);
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
