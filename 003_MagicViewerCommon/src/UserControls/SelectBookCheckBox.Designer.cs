using System;
namespace MagicViewerCommon.UserControls
{
    partial class SelectBookCheckBox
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
            this.BookTitleCheck = new System.Windows.Forms.CheckBox();
            this.BookNameLabel = new System.Windows.Forms.Label();
            this.BookNameBackground = new System.Windows.Forms.Panel();
            this.SeparatorLineHigh = new System.Windows.Forms.Label();
            this.SeparatorLineLow = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // BookTitleCheck
            // 
            this.BookTitleCheck.AutoSize = true;
            this.BookTitleCheck.BackColor = System.Drawing.Color.White;
            this.BookTitleCheck.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.BookTitleCheck.Checked = true;
            this.BookTitleCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.BookTitleCheck.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.BookTitleCheck.Location = new System.Drawing.Point(16, 12);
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
            this.BookNameLabel.Location = new System.Drawing.Point(37, 8);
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
            this.BookNameBackground.Location = new System.Drawing.Point(3, 3);
            this.BookNameBackground.Name = "BookNameBackground";
            this.BookNameBackground.Size = new System.Drawing.Size(436, 30);
            this.BookNameBackground.TabIndex = 14;
            // 
            // SeparatorLineHigh
            // 
            this.SeparatorLineHigh.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SeparatorLineHigh.BackColor = System.Drawing.Color.DarkGray;
            this.SeparatorLineHigh.Location = new System.Drawing.Point(3, 3);
            this.SeparatorLineHigh.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineHigh.Name = "SeparatorLineHigh";
            this.SeparatorLineHigh.Size = new System.Drawing.Size(433, 1);
            this.SeparatorLineHigh.TabIndex = 18;
            this.SeparatorLineHigh.Visible = false;
            // 
            // SeparatorLineLow
            // 
            this.SeparatorLineLow.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SeparatorLineLow.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.SeparatorLineLow.Location = new System.Drawing.Point(3, 33);
            this.SeparatorLineLow.Margin = new System.Windows.Forms.Padding(0);
            this.SeparatorLineLow.Name = "SeparatorLineLow";
            this.SeparatorLineLow.Size = new System.Drawing.Size(433, 2);
            this.SeparatorLineLow.TabIndex = 19;
            this.SeparatorLineLow.Visible = false;
            // 
            // SelectBookCheckBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.SeparatorLineLow);
            this.Controls.Add(this.SeparatorLineHigh);
            this.Controls.Add(this.BookTitleCheck);
            this.Controls.Add(this.BookNameLabel);
            this.Controls.Add(this.BookNameBackground);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SelectBookCheckBox";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.Size = new System.Drawing.Size(442, 39);
            this.Click += new System.EventHandler(this.SelectBookCheckBox_Click);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox BookTitleCheck;
        private System.Windows.Forms.Label BookNameLabel;
        private System.Windows.Forms.Panel BookNameBackground;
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
        public bool Checked {
            get
            {
                return BookTitleCheck.Checked;
            }
            set
            {
                BookTitleCheck.Checked = value;
            }
        }

        const int BOOK_NAME_MAX_WIDTH = 22;
        private System.Windows.Forms.Label SeparatorLineHigh;
        private System.Windows.Forms.Label SeparatorLineLow;

        public event EventHandler CheckedChanged;
    }
}
