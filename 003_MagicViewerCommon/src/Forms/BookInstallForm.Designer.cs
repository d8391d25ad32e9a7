using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MagicViewerCommon.Forms
{
    partial class BookInstallForm
    {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BookInstallForm));
            ProgressBar = new ProgressBar();
            QuitButton = new Button();
            ProgressLabel = new Label();
            BookNameLabel = new Label();
            TitleLabel = new Label();
            BookNameLabel2 = new Label();
            MainPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainPanel
            // 
            MainPanel.BorderStyle = BorderStyle.FixedSingle;
            MainPanel.Controls.Add(BookNameLabel);
            MainPanel.Controls.Add(BookNameLabel2);
            MainPanel.Controls.Add(TitleLabel);
            MainPanel.Controls.Add(ProgressLabel);
            MainPanel.Controls.Add(QuitButton);
            MainPanel.Controls.Add(ProgressBar);
            MainPanel.Size = new System.Drawing.Size(430, 180);
            // 
            // ProgressBar
            // 
            ProgressBar.Location = new Point(15, 103);
            ProgressBar.Name = "ProgressBar";
            ProgressBar.Size = new System.Drawing.Size(402, 25);
            ProgressBar.TabIndex = 0;
            // 
            // QuitButton
            // 
            QuitButton.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            QuitButton.Location = new Point(328, 137);
            QuitButton.Name = "QuitButton";
            QuitButton.Size = new System.Drawing.Size(89, 30);
            QuitButton.TabIndex = 1;
            QuitButton.Text = "閉じる";
            QuitButton.UseVisualStyleBackColor = true;
            QuitButton.Visible = false;
            QuitButton.Click += QuitButton_Click;
            // 
            // ProgressLabel
            // 
            ProgressLabel.AutoSize = true;
            ProgressLabel.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            ProgressLabel.Location = new Point(13, 80);
            ProgressLabel.Name = "ProgressLabel";
            ProgressLabel.Size = new System.Drawing.Size(89, 18);
            ProgressLabel.TabIndex = 2;
            ProgressLabel.Text = "ProgressLabel";
            // 
            // BookNameLabel
            // 
            BookNameLabel.AutoSize = true;
            BookNameLabel.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            BookNameLabel.Location = new Point(13, 39);
            BookNameLabel.Name = "BookNameLabel";
            BookNameLabel.Size = new System.Drawing.Size(103, 18);
            BookNameLabel.TabIndex = 4;
            BookNameLabel.Text = "BookNameLabel";
            // 
            // TitleLabel
            // 
            TitleLabel.AutoSize = true;
            TitleLabel.Font = new Font("メイリオ", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            TitleLabel.Location = new Point(13, 13);
            TitleLabel.Name = "TitleLabel";
            TitleLabel.Size = new System.Drawing.Size(84, 24);
            TitleLabel.TabIndex = 5;
            TitleLabel.Text = "TitleLabel";
            // 
            // BookNameLabel2
            // 
            BookNameLabel2.AutoSize = true;
            BookNameLabel2.Font = new Font("メイリオ", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            BookNameLabel2.Location = new Point(13, 59);
            BookNameLabel2.Name = "BookNameLabel2";
            BookNameLabel2.Size = new System.Drawing.Size(110, 18);
            BookNameLabel2.TabIndex = 6;
            BookNameLabel2.Text = "BookNameLabel2";
            // 
            // BookInstallForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(430, 180);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "BookInstallForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "エスビューア";
            FormClosed += BookInstallForm_FormClosed;
            Load += BookInstallForm_Load;
            WhenDpiChangedSupported(() => DpiChanged += BookInstallForm_DpiChanged);
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ResumeLayout(false);

        }


        #endregion

        private ProgressBar ProgressBar;
        private Button QuitButton;
        private Label ProgressLabel;
        private Label BookNameLabel;
        private Label TitleLabel;
        private Label BookNameLabel2;
    }
}
