namespace MagicViewerCommon.UserControls
{
    partial class SelectPartCheckBox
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
            this.PartCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // PartCheckBox
            // 
            this.PartCheckBox.AutoSize = true;
            this.PartCheckBox.Font = new System.Drawing.Font("メイリオ", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.PartCheckBox.Location = new System.Drawing.Point(21, 3);
            this.PartCheckBox.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.PartCheckBox.Name = "PartCheckBox";
            this.PartCheckBox.Size = new System.Drawing.Size(238, 24);
            this.PartCheckBox.TabIndex = 1;
            this.PartCheckBox.Text = "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxx";
            this.PartCheckBox.UseVisualStyleBackColor = true;
            this.PartCheckBox.CheckedChanged += new System.EventHandler(this.PartCheckBox_CheckedChanged);
            // 
            // SelectPartCheckBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.PartCheckBox);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SelectPartCheckBox";
            this.Size = new System.Drawing.Size(400, 30);
            this.Click += new System.EventHandler(this.SelectPartCheckBox_Click);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox PartCheckBox;
        public string BookId { get; set; }
        public string Part { get; set; }
        /// <summary>
        /// 章分割名（例：第3章）
        /// </summary>
        public string DividedName
        {
            get
            {
                return PartCheckBox.Text;
            }
            set
            {
                PartCheckBox.Text = Utils.TrimWidth(value, 0, PART_NAME_MAX_WIDTH, "...");
            }
        }

        private const int PART_NAME_MAX_WIDTH = 22;

        private bool _isInternalChanging = false;

        public bool Checked
        {
            get
            {
                return PartCheckBox.Checked;
            }
            set
            {
                PartCheckBox.Checked = value;
            }
        }

        public event System.EventHandler CheckedChanged;
    }
}
