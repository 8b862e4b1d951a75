namespace FentaDex
{
    partial class AuthProgressBar
    {
        /// <summary> 
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button Cancel;
        private System.Windows.Forms.ProgressBar AuthenticateProgressBar;
        private System.Windows.Forms.Label ProgressLabel;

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

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。コードの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthProgressBar));
            this.Cancel = new System.Windows.Forms.Button();
            this.AuthenticateProgressBar = new System.Windows.Forms.ProgressBar();
            this.ProgressLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel.Location = new System.Drawing.Point(265, 77);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(113, 25);
            this.Cancel.TabIndex = 2;
            this.Cancel.Text = "キャンセル(&C)";
            this.Cancel.UseVisualStyleBackColor = true;
            this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
            // 
            // AuthenticateProgressBar
            // 
            this.AuthenticateProgressBar.Location = new System.Drawing.Point(22, 43);
            this.AuthenticateProgressBar.MarqueeAnimationSpeed = 50;
            this.AuthenticateProgressBar.Name = "AuthenticateProgressBar";
            this.AuthenticateProgressBar.Size = new System.Drawing.Size(356, 26);
            this.AuthenticateProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.AuthenticateProgressBar.TabIndex = 1;
            // 
            // ProgressLabel
            // 
            this.ProgressLabel.AutoSize = true;
            this.ProgressLabel.Location = new System.Drawing.Point(28, 20);
            this.ProgressLabel.Name = "ProgressLabel";
            this.ProgressLabel.Size = new System.Drawing.Size(119, 12);
            this.ProgressLabel.TabIndex = 0;
            this.ProgressLabel.Text = "ユーザー認証中です・・・";
            // 
            // AuthProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.Cancel;
            this.ClientSize = new System.Drawing.Size(398, 116);
            this.Controls.Add(this.ProgressLabel);
            this.Controls.Add(this.AuthenticateProgressBar);
            this.Controls.Add(this.Cancel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "AuthProgressBar";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "認証管理モジュール";
            this.Deactivate += new System.EventHandler(this.AuthProgressBar_Deactivate);
            this.Load += new System.EventHandler(this.AuthProgressBar_Load);
            this.Activated += new System.EventHandler(this.AuthProgressBar_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AuthProgressBar_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


    }
}
