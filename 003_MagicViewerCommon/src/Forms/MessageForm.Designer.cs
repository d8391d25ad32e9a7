using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    partial class MessageForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Panel InfoPanel;
        private System.Windows.Forms.PictureBox IconPicture;
        private System.Windows.Forms.Label MessageLabel;
        private FlowLayoutPanel flowLayoutPanel1;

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

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageForm));
            OkButton = new System.Windows.Forms.Button();
            CancelButton = new System.Windows.Forms.Button();
            MessageLabel = new System.Windows.Forms.Label();
            IconPicture = new System.Windows.Forms.PictureBox();
            InfoPanel = new System.Windows.Forms.Panel();
            flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            MainPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)IconPicture).BeginInit();
            InfoPanel.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // base.MainPanel
            // 
            MainPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            MainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            MainPanel.Controls.Add(InfoPanel);
            MainPanel.Controls.Add(flowLayoutPanel1);
            MainPanel.Dock = DockStyle.None;
            MainPanel.Size = new Size(300, 150);
            // 
            // OkButton
            // 
            OkButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            OkButton.AutoSize = true;
            OkButton.DialogResult = DialogResult.Yes;
            OkButton.Font = new Font("MS UI Gothic", 9F);
            OkButton.Location = new Point(124, 3);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(80, 30);
            OkButton.TabIndex = 0;
            OkButton.Text = "はい";
            OkButton.UseVisualStyleBackColor = true;
            // 
            // CancelButton
            // 
            CancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            CancelButton.AutoSize = true;
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Font = new Font("MS UI Gothic", 9F);
            CancelButton.Location = new Point(210, 3);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(80, 30);
            CancelButton.TabIndex = 3;
            CancelButton.Text = "いいえ";
            CancelButton.UseVisualStyleBackColor = true;
            // 
            // MessageLabel
            // 
            MessageLabel.AutoSize = true;
            MessageLabel.Font = new Font("MS UI Gothic", 9F);
            MessageLabel.Location = new Point(68, 16);
            MessageLabel.MaximumSize = new Size(600, 0);
            MessageLabel.MinimumSize = new Size(210, 64);
            MessageLabel.Name = "MessageLabel";
            MessageLabel.Size = new Size(210, 64);
            MessageLabel.TabIndex = 2;
            MessageLabel.Text = "--- Message ---";
            MessageLabel.TextAlign = ContentAlignment.MiddleLeft;
            MessageLabel.Resize += MessageLabel_Resize;
            // 
            // IconPicture
            // 
            IconPicture.BackgroundImageLayout = ImageLayout.Center;
            IconPicture.Location = new Point(21, 32);
            IconPicture.Name = "IconPicture";
            IconPicture.Size = new Size(32, 32);
            IconPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            IconPicture.TabIndex = 1;
            IconPicture.TabStop = false;
            // 
            // InfoPanel
            // 
            InfoPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
            InfoPanel.BackColor = SystemColors.Window;
            InfoPanel.Controls.Add(IconPicture);
            InfoPanel.Controls.Add(MessageLabel);
            InfoPanel.Location = new Point(0, 0);
            InfoPanel.Margin = new Padding(0);
            InfoPanel.Name = "InfoPanel";
            InfoPanel.Size = new Size(299, 107);
            InfoPanel.TabIndex = 4;
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.Controls.Add(CancelButton);
            flowLayoutPanel1.Controls.Add(OkButton);
            flowLayoutPanel1.Dock = DockStyle.Bottom;
            flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
            flowLayoutPanel1.Location = new Point(0, 109);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Padding = new Padding(5, 0, 0, 0);
            flowLayoutPanel1.Size = new Size(298, 39);
            flowLayoutPanel1.TabIndex = 5;
            flowLayoutPanel1.WrapContents = false;
            // 
            // MessageForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(300, 150);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MessageForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "エスビューア";
            TopMost = true;
            Load += MessageForm_Load;
            MainPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)IconPicture).EndInit();
            InfoPanel.ResumeLayout(false);
            InfoPanel.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            ResumeLayout(false);

        }

        #endregion
    }
}
