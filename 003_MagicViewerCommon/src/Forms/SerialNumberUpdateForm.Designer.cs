using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    partial class SerialNumberUpdateForm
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

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SerialNumberUpdateForm));
            label1 = new System.Windows.Forms.Label();
            SerialNumberText1 = new System.Windows.Forms.TextBox();
            OkButton = new System.Windows.Forms.Button();
            CancelButton = new System.Windows.Forms.Button();
            SerialNumberText2 = new System.Windows.Forms.TextBox();
            SerialNumberText3 = new System.Windows.Forms.TextBox();
            tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            label2 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            MainPanel.SuspendLayout();
            tableLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainPanel
            //
            MainPanel.BackColor = System.Drawing.SystemColors.Window;
            MainPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            MainPanel.Controls.Add(tableLayoutPanel);
            MainPanel.Controls.Add(CancelButton);
            MainPanel.Controls.Add(OkButton);
            MainPanel.Controls.Add(label1);
            MainPanel.Size = new Size(350, 275);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(49, 96);
            label1.Name = "label1";
            label1.Size = new Size(267, 12);
            label1.TabIndex = 99;
            label1.Text = "シリアルナンバーを入力して、更新ボタンを押して下さい。";
            // 
            // SerialNumberText1
            //
            SerialNumberText1.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            SerialNumberText1.Location = new Point(3, 3);
            SerialNumberText1.Name = "SerialNumberText1";
            SerialNumberText1.Size = new Size(72, 19);
            SerialNumberText1.TabIndex = 1;
            // 
            // OkButton
            // 
            OkButton.Location = new Point(181, 230);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 23);
            OkButton.TabIndex = 4;
            OkButton.Text = "更新";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            // 
            // CancelButton
            // 
            CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            CancelButton.Location = new Point(262, 230);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(75, 23);
            CancelButton.TabIndex = 5;
            CancelButton.Text = "キャンセル";
            CancelButton.UseVisualStyleBackColor = true;
            // 
            // SerialNumberText2
            //
            SerialNumberText2.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            SerialNumberText2.Location = new Point(98, 3);
            SerialNumberText2.Name = "SerialNumberText2";
            SerialNumberText2.Size = new Size(72, 19);
            SerialNumberText2.TabIndex = 2;
            // 
            // SerialNumberText3
            //
            SerialNumberText3.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            SerialNumberText3.Location = new Point(193, 3);
            SerialNumberText3.Name = "SerialNumberText3";
            SerialNumberText3.Size = new Size(74, 19);
            SerialNumberText3.TabIndex = 3;
            // 
            // tableLayoutPanel
            //
            tableLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            tableLayoutPanel.AutoSize = true;
            tableLayoutPanel.ColumnCount = 5;
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tableLayoutPanel.Controls.Add(SerialNumberText1, 0, 0);
            tableLayoutPanel.Controls.Add(label2, 1, 0);
            tableLayoutPanel.Controls.Add(SerialNumberText2, 2, 0);
            tableLayoutPanel.Controls.Add(label3, 3, 0);
            tableLayoutPanel.Controls.Add(SerialNumberText3, 4, 0);
            tableLayoutPanel.Location = new Point(46, 124);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.RowCount = 1;
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tableLayoutPanel.Size = new Size(270, 25);
            tableLayoutPanel.TabIndex = 8;
            // 
            // label2
            //
            label2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            label2.AutoSize = true;
            label2.Location = new Point(81, 0);
            label2.Name = "label2";
            label2.Size = new Size(11, 25);
            label2.TabIndex = 6;
            label2.Text = "-";
            label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label3
            //
            label3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            label3.AutoSize = true;
            label3.Location = new Point(176, 0);
            label3.Name = "label3";
            label3.Size = new Size(11, 25);
            label3.TabIndex = 2;
            label3.Text = "-";
            label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // SerialNumberUpdateForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(350, 275);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SerialNumberUpdateForm";
            Text = "エスビューア";
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            tableLayoutPanel.ResumeLayout(false);
            tableLayoutPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private Label label1;
        private TextBox SerialNumberText1;
        private Button OkButton;
        private Button CancelButton;
        private TextBox SerialNumberText3;
        private TextBox SerialNumberText2;
        private TableLayoutPanel tableLayoutPanel;
        private Label label2;
        private Label label3;
    }
}
