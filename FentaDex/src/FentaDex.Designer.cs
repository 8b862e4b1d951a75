using System.Windows.Forms;

namespace FentaDex
{
    partial class FentaDex
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.NotifyIcon notifyIcon_Authentication;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip_Authentication;
        private System.Windows.Forms.ToolStripMenuItem Exit_ToolStripMenuItem;

        private System.Windows.Forms.ToolStripMenuItem Login_ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem Logout_ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem Browser_ToolStripMenuItem;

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

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FentaDex));
            this.notifyIcon_Authentication = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip_Authentication = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.Browser_ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Login_ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Logout_ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Exit_ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip_Authentication.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon_Authentication
            // 
            this.notifyIcon_Authentication.ContextMenuStrip = this.contextMenuStrip_Authentication;
            this.notifyIcon_Authentication.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon_Authentication.Icon")));
            this.notifyIcon_Authentication.Text = "認証管理モジュール";
            this.notifyIcon_Authentication.Visible = true;
            // 
            // contextMenuStrip_Authentication
            // 
            this.contextMenuStrip_Authentication.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.Browser_ToolStripMenuItem,
            this.Login_ToolStripMenuItem,
            this.Logout_ToolStripMenuItem,
            this.Exit_ToolStripMenuItem});
            this.contextMenuStrip_Authentication.Name = "contextMenuStrip_Authentication";
            this.contextMenuStrip_Authentication.Size = new System.Drawing.Size(340, 92);
            this.contextMenuStrip_Authentication.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Authentication_Opening);
            // 
            // Browser_ToolStripMenuItem
            // 
            this.Browser_ToolStripMenuItem.Name = "Browser_ToolStripMenuItem";
            this.Browser_ToolStripMenuItem.Size = new System.Drawing.Size(339, 22);
            this.Browser_ToolStripMenuItem.Text = "DocuWorks トレイ 文書追跡サービスをブラウザで開く(&B)";
            this.Browser_ToolStripMenuItem.Click += new System.EventHandler(this.Browser_ToolStripMenuItem_Click);
            // 
            // Login_ToolStripMenuItem
            // 
            this.Login_ToolStripMenuItem.Name = "Login_ToolStripMenuItem";
            this.Login_ToolStripMenuItem.Size = new System.Drawing.Size(339, 22);
            this.Login_ToolStripMenuItem.Text = "ログイン(&I)";
            this.Login_ToolStripMenuItem.Click += new System.EventHandler(this.Login_ToolStripMenuItem_Click);
            // 
            // Logout_ToolStripMenuItem
            // 
            this.Logout_ToolStripMenuItem.Name = "Logout_ToolStripMenuItem";
            this.Logout_ToolStripMenuItem.Size = new System.Drawing.Size(339, 22);
            this.Logout_ToolStripMenuItem.Text = "ログアウト(&O)";
            this.Logout_ToolStripMenuItem.Click += new System.EventHandler(this.Logout_ToolStripMenuItem_Click);
            // 
            // Exit_ToolStripMenuItem
            // 
            this.Exit_ToolStripMenuItem.Name = "Exit_ToolStripMenuItem";
            this.Exit_ToolStripMenuItem.Size = new System.Drawing.Size(339, 22);
            this.Exit_ToolStripMenuItem.Text = "終了(&X)";
            this.Exit_ToolStripMenuItem.Click += new System.EventHandler(this.Exit_ToolStripMenuItem_Click);
            // 
            // FentaDex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Name = "FentaDex";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.FentaDex_Load);
            this.contextMenuStrip_Authentication.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
