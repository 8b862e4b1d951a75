/*
 * Fetches proxy settings through a native call, validates them, and exposes a WebProxy with
 * credentials together with the http URL built from the settings. The constructor runs
 * UpdateProxyInformation, which can be called again later to refresh. That method clears the
 * validity flag and reads a ProxyInfo. Only when the ProxyInfo passes validation does it store the
 * settings, build the proxy and set the flag. If validation fails, the previously stored
 * ProxyInfo, WebProxy and URL string are left as they were, so IsValidProxySetting, not a non-null
 * WebProxy, tells whether the current settings are usable.
 */
using System;

namespace FentaDex
{
    class ProxySetting
    {
        private const string HTTP_FORMAT = "http://{0}:{1}";

        /// <summary>プロキシ設定なしのフラグ値</summary>
        private const bool UNUSE_PROXYFLAG_VALUE = false;
        /// <summary>プロキシ設定ありのフラグ値</summary>
        private const bool USE_PROXYFLAG_VALUE = true;
        /// <summary> ポート設定値の最小値</summary>
        private const int MIN_PORT_NUM = 0;
        /// <summary> ポート設定値の最大値</summary>
        private const int MAX_PORT_NUM = 65535;
        /// <summary>String型のバッファサイズ</summary>
        private const int MAX_STRING_BUFSIZE = 2048;
        /// <summary>ユーザ名設定値の最大値</summary>
        private const int USERNAME_LENGTH = 255;
        /// <summary>パスワード設定値の最大値</summary>
        private const int PASSWORD_LENGTH = 255;
        /// <summary>プロキシ情報取得成功</summary>
        private const int GET_PROXY_SUCCESS = 0;
        /// <summary>WebProxy</summary>
        private System.Net.WebProxy _webProxy;
        /// <summary>プロキシ情報が正しいか</summary>        
        private bool _isValidProxySetting;

        /// <summary>
        /// Until a valid read succeeds, the exposed info describes a disabled proxy with an empty
        /// address, port 0 and empty credentials.
        /// </summary>
        private ProxyInfo _proxyInfo = new ProxyInfo(UNUSE_PROXYFLAG_VALUE, string.Empty, MIN_PORT_NUM, string.Empty, string.Empty);
        private string _proxyURLString = string.Empty;

        /// <summary>
        /// プロキシ
        /// </summary>
        public System.Net.WebProxy WebProxy
        {
            get
            {
                return _webProxy;
            }
        }

        /// <summary>
        /// プロキシ情報
        /// </summary>
        public ProxyInfo ProxyInfo
        {
            get
            {
                return _proxyInfo;
            }
        }

        /// <summary>
        /// プロキシ情報の正しさ
        /// </summary>
        public bool IsValidProxySetting
        {
            get
            {
                return _isValidProxySetting;
            }
        }

        /// <summary>
        /// プロキシのURL文字列
        /// </summary>
        public string ProxyURLString
        {
            get
            {
                return _proxyURLString;
            }
        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        public ProxySetting()
        {
            //プロキシ情報を取得し、メンバ変数に格納する。
            UpdateProxyInformation();
        }

        /// <summary>
        /// レジストリからプロキシサーバの設定を取得し、プロキシ情報を返す。
        /// </summary>
        /// <returns>プロキシ情報</returns>
        private ProxyInfo GetProxySettingFromRegistry()
        {

            // These defaults are returned when the native call fails or throws, so a failed read
            // looks the same as a disabled proxy.
            ProxyInfo proxyInfo = new ProxyInfo(UNUSE_PROXYFLAG_VALUE, String.Empty, MIN_PORT_NUM, String.Empty, String.Empty);

            try
            {
                bool blnUseFlag = UNUSE_PROXYFLAG_VALUE;
                // The StringBuilder capacities set the buffer sizes passed to the native call:
                // 2048 characters for the address and 255 each for the user name and password.
                System.Text.StringBuilder sbAddress = new System.Text.StringBuilder(MAX_STRING_BUFSIZE);
                int intProxyPort = MIN_PORT_NUM;
                System.Text.StringBuilder sbUserName = new System.Text.StringBuilder(USERNAME_LENGTH);
                System.Text.StringBuilder sbPassWord = new System.Text.StringBuilder(PASSWORD_LENGTH);

                // Only a return value of 0 counts as success; any other value keeps the defaults.
                if (NativeMethods.GetProxyInfo(ref blnUseFlag, sbAddress, ref intProxyPort, sbUserName, sbPassWord) == GET_PROXY_SUCCESS)
                {
                    proxyInfo.UseFlag = blnUseFlag;
                    proxyInfo.Address = sbAddress.ToString();
                    proxyInfo.Port = intProxyPort;
                    proxyInfo.UserName = sbUserName.ToString();
                    proxyInfo.Password = sbPassWord.ToString();
                }
            }
            catch (Exception ex)
            {
                // GET_PROXY_SUCCESS (0) fills the logger's error-code slot, so the record shows
                // 00000000.
                Logger.WriteErrorLog(ex, GET_PROXY_SUCCESS, proxyInfo);
            }
            return proxyInfo;
        }

        /// <summary>
        /// プロキシ情報の確認
        /// </summary>
        /// <param name="proxyInfo">プロキシ情報</param>
        /// <returns>false = 不正なプロキシ情報</returns>
        private bool IsValidProxyInfo(ProxyInfo proxyInfo)
        {
            // The checks run in order and the first failure decides the result. The port range is
            // inclusive, so 0 and 65535 pass. For example, an enabled proxy with a non-empty
            // address and port 8080 is valid, while an enabled proxy with an empty address is not.
            bool judgment = true;
            // プロキシ設定の有無
            if (proxyInfo.UseFlag == UNUSE_PROXYFLAG_VALUE)
            {
                judgment = false;
            }
            else if (proxyInfo.Address == String.Empty)
            {
                judgment = false;
            }
            else if (proxyInfo.Port < MIN_PORT_NUM || proxyInfo.Port > MAX_PORT_NUM)
            {
                judgment = false;
            }
            return judgment;
        }

        /// <summary>
        /// プロキシ情報に基づいてプロキシのURL文字列を作成する。
        /// </summary>
        /// <param name="proxyInfo">プロキシ情報</param>
        /// <returns>プロキシのURL文字列</returns>
        private string MakeProxyURLString(ProxyInfo proxyInfo)
        {
            return String.Format(HTTP_FORMAT, proxyInfo.Address, proxyInfo.Port);
        }

        /// <summary>
        /// プロキシ情報の構成を行って値を返す
        /// </summary>
        /// <param name="proxyInfo">プロキシ情報</param>
        /// <returns>プロキシ→プロキシのオブジェクトを返す</returns>
        private System.Net.WebProxy CreateProxy(ProxyInfo proxyInfo)
        {
            //プロキシの設定
            string proxy = MakeProxyURLString(proxyInfo);
            // Building the proxy also updates ProxyURLString as a side effect.
            _proxyURLString = proxy;


            // The second argument sets BypassProxyOnLocal, so local addresses skip the proxy. The
            // credentials come from the stored ProxyInfo, not from the parameter.
            return new System.Net.WebProxy(proxy, USE_PROXYFLAG_VALUE)
            {
                Credentials = new System.Net.NetworkCredential(this.ProxyInfo.UserName, this.ProxyInfo.Password),
            };
        }

        /// <summary>
        /// プロキシの設定を行い、プロキシ情報を保存する。
        /// </summary>
        public void UpdateProxyInformation()
        {
            // The flag is cleared first, so an exception or an invalid result leaves it false.
            _isValidProxySetting = false;

            ProxyInfo proxyInfo = new ProxyInfo(UNUSE_PROXYFLAG_VALUE, String.Empty, MIN_PORT_NUM, String.Empty, String.Empty);
            try
            {
                //プロキシ情報の取得
                proxyInfo = this.GetProxySettingFromRegistry();
                if (IsValidProxyInfo(proxyInfo))
                {
                    //プロキシ情報をメンバ変数に保存
                    _proxyInfo = proxyInfo;
                    // This must follow the assignment above, because CreateProxy reads the
                    // credentials through the ProxyInfo property.
                    _webProxy = CreateProxy(proxyInfo);
                    _isValidProxySetting = true;
                }
            }
            catch
            {
                // プロキシ情報の保存失敗時(_isValidProxySettingがfalseのまま)はプロキシ無しで通信
            }
        }
    }
}
