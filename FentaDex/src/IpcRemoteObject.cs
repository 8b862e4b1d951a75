/*
 * Shared object that another process reaches over the IPC channel. A caller sets AccessToken,
 * IDToken and ErrorCode through remoting property calls, then calls DataTrance to raise OnTrance
 * in this process. The same instance serves every caller, so values stay until the next write.
 */
using System;
using System.Security.Permissions;
using System.Threading;

namespace FentaDex
{
    /// <summary>
    /// IPCイベント定義
    /// </summary>
    public class IpcRemoteObject : MarshalByRefObject
    {
        //イベント用デリゲート
        public delegate void CallEventHandler(object sender, System.EventArgs e);

        private string _accessToken = string.Empty;
        private string _idToken = string.Empty;
        /// <summary>
        /// Replaced with a new EventArgs on each DataTrance call and passed to the OnTrance
        /// handlers.
        /// </summary>
        public System.EventArgs remoteEve;
        private long _ErrorCode;
        private bool _modeBackground = false;

        public event CallEventHandler OnTrance;

        /// <summary>
        /// AccessTokenプロパティ
        /// </summary>
        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }
        
        /// <summary>
        /// IDTokenプロパティ
        /// </summary>
        public string IDToken
        {
            get { return _idToken; }
            set { _idToken = value; }
        }

        /// <summary>
        /// サイレント認証プロパティ
        /// </summary>
        public bool ModeBackground
        {
            get { return _modeBackground; }
            set { _modeBackground = value; }
        }

        /// <summary>
        /// エラーコード
        /// </summary>
        public long ErrorCode
        {
            get { return _ErrorCode; }
            set { _ErrorCode = value; }
        }

        /// <summary>
        /// MarshalByRefObject明示的呼び出し
        /// </summary>
        /// <returns></returns>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting runtime never expires this object, so it stays
            // reachable for the life of the process.
            return null;
        }

        /// <summary>
        /// 通信確認処理
        /// </summary>
        /// <returns>TRUE 通信OK</returns>
        public bool ConnectTest()
        {
            // Reaching this method at all shows that the channel and the object are up; a failed
            // connection surfaces on the caller's side as an exception, not as false.
            return true;
        }

        /// <summary>
        /// データ転送開始
        /// </summary>
        public void DataTrance(bool mode)
        {
            
            try
            {
                _modeBackground = mode;

                remoteEve = new EventArgs();

                // With no subscriber the call returns at once, without the delay or the event.
                if (OnTrance != null)
                {
                    Thread.Sleep(1000);// AccessTokenの書き込みが終わる前に実行されるのを防ぐ為、遅延処理を追加
                    // Handlers run synchronously on the remoting thread, so the caller's
                    // DataTrance returns only after they finish, and their exceptions reach the
                    // catch below.
                    OnTrance(this, remoteEve);
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the current ErrorCode and mode, then rethrown so the
                // remote caller receives the failure.
                Logger.WriteErrorLog(ex, ErrorCode, null, mode);
                throw;
            }
        }

    }
}
