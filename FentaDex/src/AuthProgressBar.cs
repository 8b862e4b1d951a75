/*
 * Shows a marquee progress dialog while user authentication runs, and ends it with Cancel from the
 * button, or with Abort or OK from CloseAuthProgress. On Load it starts an ObservationActiveWindow
 * timer bound to this form's handle, and FormClosing stops and disposes that timer. Deactivate and
 * Activated save and restore the focused control.
 */
using System;
using System.Windows.Forms;

namespace FentaDex
{
    public partial class AuthProgressBar : Form
    {
        private Control lastActiveControl; //プログレスバーを見えるようにするのに使われるコントロール
        private ObservationActiveWindow _observation = null;    // アクティブウィンドウ監視用インスタンス(プログレスバー表示)

        public AuthProgressBar()
        {
            InitializeComponent();
            Logger.WriteTraceLog("The progressbar was shown");
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            Logger.WriteTraceLog("The cancel button of progressbar was clicked");
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        public void CloseAuthProgress(bool isTimeOut)
        {
            Logger.WriteTraceLog("The progressbar was closed by another thread's method");
            try
            {
                // A true flag yields Abort and false yields OK, so whoever shows the dialog can
                // tell a timeout from a finished authentication by its result.
                if (isTimeOut)//認証がタイムアウトするかどうか
                {
                    this.DialogResult = DialogResult.Abort;
                }
                else
                {
                    this.DialogResult = DialogResult.OK;
                }

                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from setting the result or closing is logged with the timeout flag
                // instead of being thrown to the caller.
                Logger.WriteErrorLog(ex, null, null, isTimeOut);
            }
        }

        private void AuthProgressBar_Deactivate(object sender, EventArgs e)
        {
            // Kept so that Activated can put focus back on the same control when the form becomes
            // active again.
            lastActiveControl = this.ActiveControl;
        }

        private void AuthProgressBar_Activated(object sender, EventArgs e)
        {
            this.ActiveControl = lastActiveControl;
        }

        /// <summary>
        /// AuthProgressBarのLoad イベント
        /// アクティブウィンドウ監視用インスタンスを実体化
        /// アクティブウィンドウ監視用タイマーを開始
        /// </summary>
        /// <param name="sender">メソッドを呼び出したオブジェクト</param>
        /// <param name="e">イベントの状態を含んでいるオブジェクト</param>
        private void AuthProgressBar_Load(object sender, EventArgs e)
        {
            // プログレスバーのハンドルを渡して、アクティブウィンドウ監視を開始
            this._observation = new ObservationActiveWindow(this.Handle);
            this._observation.StartTimer();
        }

        /// <summary>
        /// AuthProgressBarのFormClosing イベント
        /// アクティブウィンドウ監視用タイマーを終了
        /// アクティブウィンドウ監視用インスタンスを破棄
        /// </summary>
        /// <param name="sender">メソッドを呼び出したオブジェクト</param>
        /// <param name="e">イベントの状態を含んでいるオブジェクト</param>
        private void AuthProgressBar_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Assumes Load has run, since _observation is only assigned there; the timer is
            // stopped before it is disposed.
            this._observation.StopTimer();
            this._observation.DisposeTimer();
        }
    }
}
