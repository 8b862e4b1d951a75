using System;
using System.Windows.Forms;

namespace FentaDex
{
    /// <summary>
    /// アクティブウィンドウを監視し、監視対象のウィンドウを他のウィンドウより前面に保つ
    /// </summary>
    internal class ObservationActiveWindow
    {
        /// <summary>
        /// 監視間隔(ミリ秒)
        /// </summary>
        private const int OBSERVATION_INTERVAL = 500;

        /// <summary>
        /// Z-order only: SWP_NOMOVE and SWP_NOSIZE ignore the zero position and size, and
        /// SWP_NOACTIVATE leaves focus where it is.
        /// </summary>
        const int HWND_TOPMOST = -1;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// 監視対象のウィンドウハンドル
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// 監視用タイマー(監視対象のウィンドウのスレッドで動作)
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="handle">監視対象のウィンドウハンドル</param>
        public ObservationActiveWindow(IntPtr handle)
        {
            this._handle = handle;
            // A Windows Forms timer ticks on the message loop of the thread that created it, so
            // this object must be built on the target window's thread.
            this._timer = new Timer();
            this._timer.Interval = OBSERVATION_INTERVAL;
            this._timer.Tick += new EventHandler(Timer_Tick);
        }

        /// <summary>
        /// 監視開始
        /// </summary>
        public void StartTimer()
        {
            this._timer.Start();
        }

        /// <summary>
        /// 監視終了
        /// </summary>
        public void StopTimer()
        {
            this._timer.Stop();
        }

        /// <summary>
        /// 監視用タイマーの破棄
        /// </summary>
        public void DisposeTimer()
        {
            // After this call, StartTimer can no longer be used.
            this._timer.Dispose();
        }

        /// <summary>
        /// アクティブウィンドウが監視対象でなければ、監視対象を最前面に移動する
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Nothing happens while the target is itself the foreground window.
            if (NativeMethods.GetForegroundWindow() != this._handle)
            {
                NativeMethods.SetWindowPos(this._handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOSIZE);
            }
        }
    }
}
