using System;
namespace FentaDex {
    /// <summary>
    /// Deriving from MarshalByRefObject means clients hold a proxy, and every member runs inside
    /// the FentaDex process.
    /// </summary>
    public class IpcRemoteObject : MarshalByRefObject {
        public delegate void CallEventHandler(EventArgs e);

        /// <summary>
        /// コールバックイベント
        /// </summary>
        public event CallEventHandler OnTrance;

        /// <summary>
        /// イベント情報 
        /// </summary>
        public EventArgs remoteEve;

        private string _accessToken = string.Empty;
        /// <summary>
        /// アクセストークン
        /// </summary>
        public string AccessToken {
            get => _accessToken;
            set => _accessToken = value;
        }

        private string _idToken = string.Empty;
        /// <summary>
        /// IDトークン
        /// </summary>
        public string IDToken {
            get => _idToken;

            set => _idToken = value;
        }

        private bool _modeBackground;

        public bool ModeBackground {
            get => _modeBackground;
            set => _modeBackground = value;
        }

        private long _ErrorCode;
        /// <summary>
        /// エラーコード
        /// </summary>
        public long ErrorCode {
            get => _ErrorCode;
            set => _ErrorCode = value;
        }

        /// <summary>
        /// A null lease keeps the object alive for the life of the hosting app domain. Without it,
        /// the default lease would disconnect the published object after it sits idle.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// 接続テスト
        /// </summary>
        /// <returns>常にtrueを返す</returns>
        public bool ConnectTest() => true;

        /// <summary>
        /// ipcに接続
        /// </summary>
        /// <param name="mode">モード</param>
        public void DataTrance(bool mode) {
            //接続
            _modeBackground = mode;
            // The mode is stored before the event is raised, so handlers can read
            // ModeBackground. Handlers run synchronously on the server side, inside the
            // caller's remote call.
            remoteEve = new EventArgs();
            if (OnTrance != null) {
                OnTrance(remoteEve);
            }
        }
    }
}
