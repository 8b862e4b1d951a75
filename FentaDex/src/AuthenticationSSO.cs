/*
 * Obtains OAuth 2.0 tokens from an authorization server in one of two ways: silently, by redeeming
 * the stored refresh token, or through a browser sign-in whose authorization code returns to a
 * loopback HttpListener. In the interactive path, AuthenticateSSOWithUI shows a modal progress
 * dialog and OpenBrowser starts the browser once the dialog is shown. The dialog is closed from
 * another thread, either by OnRedirect when the redirect arrives or by a five-minute timer. The
 * captured query is then checked and the code exchanged. Both paths post to the token endpoint
 * through RequestToken, and ReadTokenResponse stores the JSON reply in the token fields. Failures
 * are not thrown: methods return false and leave the reason in _errorCode.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FentaDex
{
    /// <summary>
    /// 認証サーバーとのSSO認証(OAuth 2.0 認可コードフロー、ループバックリダイレクト)
    /// </summary>
    internal class AuthenticationSSO
    {
        private const string DWA_KEY_NAME = @"SOFTWARE\DRAVONOR\DocuWorks\DocuWorks Service Client";
        private const string AUTHORIZE_SERVERVALUE_NAME = "Server";
        private const string DEFAULT_SERVER_NAME = "https://tracking-service.example/";

        /// <summary>
        /// 認可エンドポイント
        /// </summary>
        private const string AUTHORIZE_PATH = "oauth2/authorize";
        /// <summary>
        /// トークンエンドポイント
        /// </summary>
        private const string TOKEN_PATH = "oauth2/token";
        /// <summary>
        /// クライアントID
        /// </summary>
        private const string CLIENT_ID = "FentaDex";
        /// <summary>
        /// リダイレクトURIの形式
        /// </summary>
        private const string REDIRECT_URI_FORMAT = "http://127.0.0.1:{0}/";
        /// <summary>
        /// フォームの送信形式
        /// </summary>
        private const string FORM_CONTENT_TYPE = "application/x-www-form-urlencoded";
        /// <summary>
        /// 通信のタイムアウト(ミリ秒)
        /// </summary>
        private const int REQUEST_TIMEOUT = 30000;
        /// <summary>
        /// ブラウザ認証のタイムアウト(ミリ秒) 5分
        /// </summary>
        private const int AUTHENTICATE_TIMEOUT = 300000;
        /// <summary>
        /// リダイレクト受信後にブラウザに表示するページ
        /// </summary>
        private const string RESPONSE_PAGE = "<html><body>認証管理モジュール: このウィンドウを閉じてください。</body></html>";

        /// <summary>
        /// The token fields start from the constructor's values and are replaced only after a token
        /// reply with a non-empty access_token is read.
        /// </summary>
        private string _refreshToken = string.Empty;
        private string _accessToken = string.Empty;
        private string _idToken = string.Empty;
        /// <summary>
        /// Holds the outcome of the latest Authenticate call; each call resets it to NOERROR before
        /// doing anything else.
        /// </summary>
        private AuthenticateErrorCode _errorCode = new AuthenticateErrorCode();

        /// <summary>
        /// リダイレクトで受け取った値(認可コード、state、エラー)
        /// </summary>
        private NameValueCollection _redirectQuery = null;

        /// <summary>
        /// リフレッシュトークン
        /// </summary>
        public string RefreshToken
        {
            get { return _refreshToken; }
        }

        /// <summary>
        /// アクセストークン
        /// </summary>
        public string AccessToken
        {
            get { return _accessToken; }
        }

        /// <summary>
        /// IDトークン
        /// </summary>
        public string IDToken
        {
            get { return _idToken; }
        }

        /// <summary>
        /// 認証エラーコード
        /// </summary>
        public AuthenticateErrorCode ErrorCode
        {
            get { return _errorCode; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="refreshToken">リフレッシュトークン</param>
        /// <param name="accessToken">アクセストークン</param>
        /// <param name="idToken">IDトークン</param>
        public AuthenticationSSO(string refreshToken, string accessToken, string idToken)
        {
            // Null arguments become empty strings, so the IsNullOrEmpty check and later
            // concatenation into request bodies never see null.
            this._refreshToken = refreshToken ?? string.Empty;
            this._accessToken = accessToken ?? string.Empty;
            this._idToken = idToken ?? string.Empty;
        }

        /// <summary>
        /// リフレッシュトークンでトークンを取得する(UIなし)
        /// </summary>
        /// <returns>取得成功時true</returns>
        public bool AuthenticateSSOServer()
        {
            this._errorCode.ErrorCode = AuthenticateErrorCode.AUTHENTICATE_ERROR_NOERROR;

            // リフレッシュトークンがない場合はUIでの認証に任せる
            if (string.IsNullOrEmpty(this._refreshToken))
            {
                // Returning false with the code still at NOERROR lets a caller tell that there was
                // nothing to refresh, as opposed to a refresh that failed.
                return false;
            }

            // The refresh token is URL-encoded because the body is form-encoded; the client ID is
            // a constant that needs no encoding.
            return RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(this._refreshToken)
                                + "&client_id=" + CLIENT_ID);
        }

        /// <summary>
        /// ブラウザでサインインし、認可コードでトークンを取得する
        /// </summary>
        /// <returns>取得成功時true</returns>
        public bool AuthenticateSSOWithUI()
        {
            this._errorCode.ErrorCode = AuthenticateErrorCode.AUTHENTICATE_ERROR_NOERROR;
            // Clearing the query ensures that a redirect kept from an earlier sign-in is never
            // accepted for this one.
            this._redirectQuery = null;

            string redirectUri = string.Format(REDIRECT_URI_FORMAT, GetFreePort());
            // A fresh 32-hex-digit state for each sign-in; the redirect is accepted only if it
            // returns this exact value.
            string state = Guid.NewGuid().ToString("N");
            // Only the redirect URI needs encoding here, since the state is hex digits and the
            // client ID is fixed.
            string authorizeUri = GetServerUrl() + AUTHORIZE_PATH + "?response_type=code&client_id=" + CLIENT_ID
                                  + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUri) + "&state=" + state;

            DialogResult result;
            // The listener lives until the dialog closes. Closing it makes a still-pending
            // EndGetContext throw, which OnRedirect treats as a cancel or timeout.
            HttpListener listener = new HttpListener();
            using (AuthProgressBar progressBar = new AuthProgressBar())
            {
                try
                {
                    listener.Prefixes.Add(redirectUri);
                    listener.Start();
                    // The callback runs on a thread-pool thread, so it receives the dialog and
                    // closes it through CloseProgressBar rather than directly.
                    listener.BeginGetContext(new AsyncCallback(ar => OnRedirect(ar, listener, progressBar)), null);
                }
                catch (Exception ex)
                {
                    Logger.WriteErrorLog(ex, null, false, redirectUri);
                    this._errorCode.ErrorCode = AuthenticateErrorCode.UNEXPECTED_ERROR;
                    return false;
                }

                // 待ち時間を過ぎたらタイムアウトとしてプログレスバーを閉じる
                using (System.Threading.Timer timeoutTimer = new System.Threading.Timer(
                    s => CloseProgressBar(progressBar, true), null, AUTHENTICATE_TIMEOUT, System.Threading.Timeout.Infinite))
                {
                    // プログレスバー表示後にブラウザを開く
                    progressBar.Shown += (sender, e) => OpenBrowser(authorizeUri, progressBar);
                    // ShowDialog blocks until the dialog is closed by the redirect, the one-shot
                    // five-minute timer, a failed browser start or the user. Disposing the timer
                    // right afterwards stops a timeout that has not fired yet. The browser is
                    // opened from Shown, so the dialog has a handle before any close is posted to
                    // it.
                    result = progressBar.ShowDialog();
                }
                // Closed only after the dialog returns, so the redirect can arrive at any time
                // during the wait.
                listener.Close();
            }

            // Cancel and Abort are mapped to the cancel and timeout codes; which close produces
            // which result is decided inside AuthProgressBar.
            if (result == DialogResult.Cancel)
            {
                Logger.WriteTraceLog("The authentication was canceled");
                this._errorCode.ErrorCode = AuthenticateErrorCode.AUTHENTICATION_CANCEL;
                return false;
            }
            if (result == DialogResult.Abort)
            {
                Logger.WriteTraceLog("The authentication timed out");
                this._errorCode.ErrorCode = AuthenticateErrorCode.ERROR_TIMEOUT;
                return false;
            }

            // ブラウザを開けなかった場合
            if (this._redirectQuery == null)
            {
                // When the browser failed to start, OpenBrowser has already set UNEXPECTED_ERROR,
                // so the code is left as it is.
                return false;
            }

            string code = this._redirectQuery["code"];
            // The redirect is rejected if it carries an error parameter, a state other than the
            // one generated above, or no code; a missing state reads as null and also fails the
            // comparison.
            if (!string.IsNullOrEmpty(this._redirectQuery["error"]) || this._redirectQuery["state"] != state || string.IsNullOrEmpty(code))
            {
                Logger.WriteTraceLog("The authorization response was an error");
                this._errorCode.ErrorCode = AuthenticateErrorCode.AUTHENTICATION_ERROR;
                return false;
            }

            // 認可コードをトークンに交換する
            return RequestToken("grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code)
                                + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUri) + "&client_id=" + CLIENT_ID);
        }

        /// <summary>
        /// ブラウザで認可エンドポイントを開く
        /// </summary>
        private void OpenBrowser(string authorizeUri, AuthProgressBar progressBar)
        {
            try
            {
                // Starting a URL opens it in the user's default browser through the shell.
                Process.Start(authorizeUri);
                Logger.WriteTraceLog("The browser was opened to sign in");
            }
            catch (Exception ex)
            {
                Logger.WriteErrorLog(ex, null, null, authorizeUri, progressBar);
                this._errorCode.ErrorCode = AuthenticateErrorCode.UNEXPECTED_ERROR;
                // This runs from the dialog's Shown event on its UI thread, so it can close the
                // dialog directly instead of through BeginInvoke.
                progressBar.CloseAuthProgress(false);
            }
        }

        /// <summary>
        /// リダイレクトを受け取り、プログレスバーを閉じる
        /// </summary>
        private void OnRedirect(IAsyncResult ar, HttpListener listener, AuthProgressBar progressBar)
        {
            try
            {
                // Only one BeginGetContext is issued, so only the first request to the loopback
                // address is captured and answered.
                HttpListenerContext context = listener.EndGetContext(ar);
                // The parsed query holds code, state or error; it is written here on the callback
                // thread and read after ShowDialog returns.
                this._redirectQuery = context.Request.QueryString;

                // The page is encoded as UTF-8 to match the declared charset, and closing the
                // response sends it to the browser.
                byte[] page = Encoding.UTF8.GetBytes(RESPONSE_PAGE);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // リスナーを閉じた場合(キャンセル、タイムアウト)
                return;
            }
            // Reached only after a redirect was captured; isTimeOut false distinguishes this close
            // from the timer's.
            CloseProgressBar(progressBar, false);
        }

        /// <summary>
        /// プログレスバーのスレッドでプログレスバーを閉じる
        /// </summary>
        private void CloseProgressBar(AuthProgressBar progressBar, bool isTimeOut)
        {
            try
            {
                // BeginInvoke needs a window handle, so a dialog that is not yet shown or is
                // already disposed is skipped. An exception from a close racing with this check is
                // logged instead of escaping the callback thread.
                if (progressBar.IsHandleCreated && !progressBar.IsDisposed)
                {
                    // Marshals the close onto the dialog's UI thread, since the timer and listener
                    // callbacks run on other threads.
                    progressBar.BeginInvoke(new Action<bool>(progressBar.CloseAuthProgress), isTimeOut);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteErrorLog(ex, null, null, progressBar, isTimeOut);
            }
        }

        /// <summary>
        /// トークンエンドポイントにトークンを要求する
        /// </summary>
        /// <param name="requestBody">要求の本文</param>
        /// <returns>取得成功時true</returns>
        private bool RequestToken(string requestBody)
        {
            string requestUri = GetServerUrl() + TOKEN_PATH;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                request.Method = "POST";
                request.ContentType = FORM_CONTENT_TYPE;
                // The 30-second limit applies to both GetRequestStream and GetResponse.
                request.Timeout = REQUEST_TIMEOUT;

                ProxySetting proxySetting = new ProxySetting();
                // Without a valid configured proxy, the request keeps the default proxy.
                if (proxySetting.IsValidProxySetting)
                {
                    request.Proxy = proxySetting.WebProxy;
                }

                // The caller has already form-encoded the body, so it is only converted to UTF-8
                // bytes.
                byte[] body = Encoding.UTF8.GetBytes(requestBody);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                // GetResponse throws WebException for non-success statuses, so only a success body
                // reaches ReadTokenResponse.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return ReadTokenResponse(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                // Example for the no-reply case: a Timeout status (14) yields
                // OFFSET_AUTHENTICATE_HTTP_ERROR + 14.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    // サーバーから応答がない場合は通信エラーの種類をエラーコードにする
                    this._errorCode.ErrorCode = AuthenticateErrorCode.OFFSET_AUTHENTICATE_HTTP_ERROR + (long)ex.Status;
                }
                else if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // 不正なトークンまたは認可コード
                    this._errorCode.ErrorCode = AuthenticateErrorCode.AUTHENTICATION_ERROR;
                }
                else
                {
                    // Statuses other than 400 and 401, such as 500, are translated by
                    // AuthenticateErrorMessageMgr.ConvertErrorCode.
                    this._errorCode.ErrorCode = new AuthenticateErrorMessageMgr(null).ConvertErrorCode((long)response.StatusCode);
                }
                // The request URI is attached to the exception data so the error log records it.
                ex.Data[Logger.REQUEST_URI_KEY] = requestUri;
                Logger.WriteErrorLog(ex, this._errorCode.ErrorCode, false, requestBody);
                return false;
            }
            catch (Exception ex)
            {
                // Any failure that is not a WebException is reported as UNEXPECTED_ERROR.
                this._errorCode.ErrorCode = AuthenticateErrorCode.UNEXPECTED_ERROR;
                Logger.WriteErrorLog(ex, this._errorCode.ErrorCode, false, requestBody);
                return false;
            }
        }

        /// <summary>
        /// トークンエンドポイントの応答(JSON)からトークンを取り出す
        /// </summary>
        /// <param name="jsonString">応答</param>
        /// <returns>取得成功時true</returns>
        private bool ReadTokenResponse(string jsonString)
        {
            try
            {
                // Parse throws on text that is not a JSON object, which lands in the catch below
                // just like a missing token.
                JObject json = JObject.Parse(jsonString);
                string accessToken = (string)json["access_token"];
                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new InvalidDataException("access_token");
                }
                // The fields are assigned only after access_token is confirmed non-empty, so a
                // reply without one leaves the previous tokens in place.
                this._accessToken = accessToken;
                // A missing id_token is stored as empty rather than kept from before.
                this._idToken = (string)json["id_token"] ?? string.Empty;
                // 新しいリフレッシュトークンがない場合はこれまでのものを使う
                this._refreshToken = (string)json["refresh_token"] ?? this._refreshToken;
                return true;
            }
            catch (Exception ex)
            {
                // 200で正しいトークンが返らない場合
                this._errorCode.ErrorCode = new AuthenticateErrorMessageMgr(null).ConvertErrorCode((long)HttpStatusCode.OK);
                Logger.WriteErrorLog(ex, this._errorCode.ErrorCode, false, jsonString);
                return false;
            }
        }

        /// <summary>
        /// 認証サーバーのURL(末尾は/)
        /// </summary>
        private static string GetServerUrl()
        {
            string url = string.Empty;
            // A failed registry read or an empty value falls back to the built-in default server.
            if (!RegistryGetSet.ReadKeyDataStringLocalMachine(DWA_KEY_NAME, AUTHORIZE_SERVERVALUE_NAME, ref url) || string.IsNullOrEmpty(url))
            {
                url = DEFAULT_SERVER_NAME;
            }
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            return url;
        }

        /// <summary>
        /// ループバックの空きポートを取得する
        /// </summary>
        private static int GetFreePort()
        {
            // Port 0 makes the system assign an unused loopback port. The listener is stopped
            // right away so that HttpListener can bind the same port afterwards.
            TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }
    }
}
