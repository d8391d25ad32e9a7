using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    partial class SerialNumberInputForm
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
            label1 = new Label();
            SerialNumberText1 = new TextBox();
            SerialNumberText2 = new TextBox();
            SerialNumberText3 = new TextBox();
            OkButton = new Button();
            CancelButton = new Button();
            MainPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainPanel
            // 
            MainPanel.BackColor = SystemColors.Window;
            MainPanel.BorderStyle = BorderStyle.FixedSingle;
            MainPanel.Controls.Add(label1);
            MainPanel.Controls.Add(SerialNumberText1);
            MainPanel.Controls.Add(SerialNumberText2);
            MainPanel.Controls.Add(SerialNumberText3);
            MainPanel.Controls.Add(OkButton);
            MainPanel.Controls.Add(CancelButton);
            MainPanel.Size = new Size(350, 275);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(20, 96);
            label1.Name = "label1";
            label1.Text = "シリアルナンバーを入力して、インストールボタンを押して下さい。";
            // 
            // SerialNumberText1
            // 
            SerialNumberText1.Location = new Point(49, 127);
            SerialNumberText1.Name = "SerialNumberText1";
            SerialNumberText1.Size = new Size(72, 19);
            SerialNumberText1.TabIndex = 1;
            // 
            // SerialNumberText2
            // 
            SerialNumberText2.Location = new Point(144, 127);
            SerialNumberText2.Name = "SerialNumberText2";
            SerialNumberText2.Size = new Size(72, 19);
            SerialNumberText2.TabIndex = 2;
            // 
            // SerialNumberText3
            // 
            SerialNumberText3.Location = new Point(239, 127);
            SerialNumberText3.Name = "SerialNumberText3";
            SerialNumberText3.Size = new Size(74, 19);
            SerialNumberText3.TabIndex = 3;
            // 
            // OkButton
            // 
            OkButton.Location = new Point(181, 230);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 23);
            OkButton.TabIndex = 4;
            OkButton.Text = "インストール";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            // 
            // CancelButton
            // 
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Location = new Point(262, 230);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(75, 23);
            CancelButton.TabIndex = 5;
            CancelButton.Text = "キャンセル";
            CancelButton.UseVisualStyleBackColor = true;
            // 
            // SerialNumberInputForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(350, 275);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SerialNumberInputForm";
            Text = "エスビューア";
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private Label label1;
        private TextBox SerialNumberText1;
        private TextBox SerialNumberText2;
        private TextBox SerialNumberText3;
        private Button OkButton;
        private Button CancelButton;
    }
}
