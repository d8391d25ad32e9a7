using System;
using System.Windows.Forms;

namespace MagicViewerCommon.UserControls
{
    partial class BookChapters
    {
        /// <summary> 
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BookChapters));
            this.PartPanel = new System.Windows.Forms.TableLayoutPanel();
            this.BookTitleCheck = new System.Windows.Forms.CheckBox();
            this.BookNameLabel = new System.Windows.Forms.Label();
            this.BookNameBackground = new System.Windows.Forms.Panel();
            this.SeparatorLineHigh = new System.Windows.Forms.Label();
            this.SeparatorLineLow = new System.Windows.Forms.Label();
            this.picOpened = new System.Windows.Forms.PictureBox();
            this.picClosed = new System.Windows.Forms.PictureBox();
            this.BookNameBackground.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picOpened)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picClosed)).BeginInit();
            this.SuspendLayout();
            // 
            // PartPanel
            // 
            this.PartPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.PartPanel.AutoSize = true;
            this.PartPanel.BackColor = System.Drawing.Color.White;
            this.PartPanel.ColumnCount = 1;
            this.PartPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 424F));
            this.PartPanel.Location = new System.Drawing.Point(15, 33);
            this.PartPanel.Margin = new System.Windows.Forms.Padding(0);
            this.PartPanel.Name = "PartPanel";
            this.PartPanel.RowCount = 1;
            this.PartPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.PartPanel.Size = new System.Drawing.Size(424, 114);
            this.PartPanel.TabIndex = 13;
            this.PartPanel.Visible = false;
            this.PartPanel.ControlAdded += new System.Windows.Forms.ControlEventHandler(this.PartPanel_ControlAdded);
            // 
            // BookTitleCheck
            // 
            this.BookTitleCheck.AutoSize = true;
            this.BookTitleCheck.BackColor = System.Drawing.Color.White;
            this.BookTitleCheck.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.BookTitleCheck.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BookTitleCheck.Location = new System.Drawing.Point(15, 9);
            this.BookTitleCheck.Name = "BookTitleCheck";
            this.BookTitleCheck.Size = new System.Drawing.Size(15, 14);
            this.BookTitleCheck.TabIndex = 12;
            this.BookTitleCheck.UseVisualStyleBackColor = false;
            this.BookTitleCheck.CheckedChanged += new System.EventHandler(this.BookTitleCheck_CheckedChanged);
            // 
            // BookNameLabel
            // 
            this.BookNameLabel.AutoSize = true;
            this.BookNameLabel.BackColor = System.Drawing.Color.White;
            this.BookNameLabel.Font = new System.Drawing.Font("メイリオ", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BookNameLabel.ForeColor = System.Drawing.Color.Black;
            this.BookNameLabel.Location = new System.Drawing.Point(36, 4);
            this.BookNameLabel.Name = "BookNameLabel";
            this.BookNameLabel.Size = new System.Drawing.Size(158, 23);
            this.BookNameLabel.TabIndex = 11;
            this.BookNameLabel.Text = "【BookNameLabel】";
            this.BookNameLabel.Click += new System.EventHandler(this.BookNameLabel_Click);
            // 
            // BookNameBackground
            // 
            this.BookNameBackground.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.BookNameBackground.BackColor = System.Drawing.Color.White;
            this.BookNameBackground.Controls.Add(this.SeparatorLineHigh);
            this.BookNameBackground.Controls.Add(this.SeparatorLineLow);
            this.BookNameBackground.Controls.Add(this.picOpened);
            this.BookNameBackground.Controls.Add(this.picClosed);
            this.BookNameBackground.Location = new System.Drawing.Point(0, 0);
            this.BookNameBackground.Margin = new System.Windows.Forms.Padding(0);
            this.BookNameBackground.Name = "BookNameBackground";
            this.BookNameBackground.Size = new System.Drawing.Size(442, 33);
            this.BookNameBackground.TabIndex = 14;
            this.BookNameBackground.Click += new System.EventHandler(this.BookNameBackground_Click);
            // 
            // SeparatorLineHigh
            // 
            this.SeparatorLineHigh.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SeparatorLineHigh.BackColor = System.Drawing.Color.DarkGray;
            this.SeparatorLineHigh.Location = new System.Drawing.Point(0, 0);
            this.SeparatorLineHigh.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineHigh.Name = "SeparatorLineHigh";
            this.SeparatorLineHigh.Size = new System.Drawing.Size(442, 1);
            this.SeparatorLineHigh.TabIndex = 17;
            // 
            // SeparatorLineLow
            // 
            this.SeparatorLineLow.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SeparatorLineLow.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SeparatorLineLow.Location = new System.Drawing.Point(0, 30);
            this.SeparatorLineLow.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineLow.Name = "SeparatorLineLow";
            this.SeparatorLineLow.Size = new System.Drawing.Size(442, 2);
            this.SeparatorLineLow.TabIndex = 16;
            this.SeparatorLineLow.Visible = false;
            // 
            // picOpened
            // 
            this.picOpened.Image = ((System.Drawing.Image)(resources.GetObject("picOpened.Image")));
            this.picOpened.Location = new System.Drawing.Point(416, 3);
            this.picOpened.Name = "picOpened";
            this.picOpened.Size = new System.Drawing.Size(24, 24);
            this.picOpened.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picOpened.TabIndex = 2;
            this.picOpened.TabStop = false;
            this.picOpened.Click += new System.EventHandler(this.picOpened_Click);
            // 
            // picClosed
            // 
            this.picClosed.Image = ((System.Drawing.Image)(resources.GetObject("picClosed.Image")));
            this.picClosed.Location = new System.Drawing.Point(416, 3);
            this.picClosed.Name = "picClosed";
            this.picClosed.Size = new System.Drawing.Size(24, 24);
            this.picClosed.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picClosed.TabIndex = 1;
            this.picClosed.TabStop = false;
            this.picClosed.Click += new System.EventHandler(this.picClosed_Click);
            // 
            // BookChapters
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.PartPanel);
            this.Controls.Add(this.BookTitleCheck);
            this.Controls.Add(this.BookNameLabel);
            this.Controls.Add(this.BookNameBackground);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.MinimumSize = new System.Drawing.Size(442, 0);
            this.Name = "BookChapters";
            this.Padding = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this.Size = new System.Drawing.Size(442, 184);
            this.BookNameBackground.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picOpened)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picClosed)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        protected System.Windows.Forms.TableLayoutPanel PartPanel;
        private System.Windows.Forms.CheckBox BookTitleCheck;
        private System.Windows.Forms.Label BookNameLabel;
        private System.Windows.Forms.Panel BookNameBackground;
        private System.Windows.Forms.PictureBox picClosed;
        private System.Windows.Forms.PictureBox picOpened;
        private System.Windows.Forms.Label SeparatorLineHigh;
        private System.Windows.Forms.Label SeparatorLineLow;

    }
}
