namespace FentaDex
{
    /// <summary>
    /// プロキシ情報
    /// </summary>
    class ProxyInfo
    {
        /// <summary>
        /// The values are stored exactly as given, with no checks here.
        /// ProxySetting.IsValidProxyInfo decides whether they can be used.
        /// </summary>
        private bool _useFlag;
        private string _address;
        private int _port;
        private string _userName;
        private string _password;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="useFlag">プロキシ使用フラグ</param>
        /// <param name="address">アドレス</param>
        /// <param name="port">ポート</param>
        /// <param name="userName">ユーザ名</param>
        /// <param name="password">パスワード</param>
        public ProxyInfo(bool useFlag, string address, int port, string userName, string password)
        {
            // The constructor and setters perform no trimming or range checks, so a port outside 0
            // to 65535 is kept as it is.
            this._useFlag = useFlag;
            this._address = address;
            this._port = port;
            this._userName = userName;
            this._password = password;
        }

        /// <summary>
        /// プロキシ使用フラグ
        /// </summary>
        public bool UseFlag
        {
            get { return _useFlag; }
            set { _useFlag = value; }
        }

        /// <summary>
        /// アドレス
        /// </summary>
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// ポート
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// ユーザ名
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// パスワード
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
    }
}
