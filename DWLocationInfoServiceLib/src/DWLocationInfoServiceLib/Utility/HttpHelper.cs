/*
 * Sends one HTTP GET or JSON POST through HttpWebRequest and keeps the result in instance fields
 * for later reading. Each Create…HttpResponse call sets fixed headers plus the caller's instance
 * ID, nonce, signature and token, and adds a proxy when the per-user flag asks for one. It then
 * starts BeginGetResponse and polls every 10 ms until RequestCompleted sets isCompleted, the
 * thread-pool watchdog sets Timeout, or AbortRequest sets isAbort. Afterwards GetJsonString and
 * IsRequestError report the body and status. Nothing clears isAbort, so after AbortRequest every
 * later call on the same instance returns at once.
 */
using FentaDex;
using DWLocationInfoServiceLib.DataStruct;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace DWLocationInfoServiceLib.Utility
{
    public class HttpHelper
    {

        /// <summary>
        /// Written by AbortRequest from another thread and read by the polling loops,
        /// RequestCompleted and TokenMgr.GetTokenId; once true it stays true.
        /// </summary>
        private bool isAbort;
        /// <summary>
        /// Set only by TimeoutCallback on a thread-pool thread. It is reset for each request after
        /// BeginGetResponse but before the watchdog is registered, so the reset cannot erase the
        /// new watchdog's write.
        /// </summary>
        private bool Timeout;
        private HttpWebRequest request;
        /// <summary>
        /// Body of the last response read, whether success or HTTP error, decoded as UTF-8; it is
        /// empty if reading the stream failed.
        /// </summary>
        private string jsonString;
        /// <summary>
        /// Starts as the enum default 0, which is not OK, so IsRequestError reports an error until
        /// a response or an abort sets it.
        /// </summary>
        private HttpStatusCode httpStatusCode;
        private bool isCompleted;

        private const int DEFAULT_TIMEOUT_INTERVAL = 180;
        private const int MAX_TIMEOUT_INTERVAL = 3600;
        private const string REG_ENTRY_TIMEOUT = "TIMEOUT";
        /// <summary>
        /// Reset to Success on each call and replaced by WebException.Status in RequestCompleted.
        /// After the wait, anything other than Success or ProtocolError is rethrown; ProtocolError
        /// means the server answered with an error status whose body was captured.
        /// </summary>
        private WebExceptionStatus webStatus;

        //RIMG HTTPリクエスト上限(秒)をレジストリから取得する
        private int GetTimeoutInterval()
        {
            //規定値
            int TimeoutInterval = DEFAULT_TIMEOUT_INTERVAL;

            // Reads TIMEOUT from HOST_URL under HKEY_LOCAL_MACHINE. A missing or unopenable key or
            // value keeps 180 seconds, and 0 to 3600 is used as is. Anything outside that range
            // becomes 3600, so -1 and 7200 both give 3600. A value that is not a DWORD makes the
            // cast throw; the exception is swallowed and 180 is kept.
            RegistryKey loLocalMachine = Registry.LocalMachine;
            RegistryKey loBrilanixClientKey = null;
            try
            {
                loBrilanixClientKey = loLocalMachine.OpenSubKey(ConstData.HOST_URL);
            }
            catch (Exception)
            {
                return TimeoutInterval;
            }

            if (loBrilanixClientKey != null)
            {
                try
                {
                    object loValue = loBrilanixClientKey.GetValue(REG_ENTRY_TIMEOUT);
                    if (loValue != null)
                    {
                        int timeout = (int)loValue;
                        if (timeout < 0 || timeout > MAX_TIMEOUT_INTERVAL)
                        {
                            TimeoutInterval = MAX_TIMEOUT_INTERVAL; //規定値以下はセットしない
                        }
                        else
                        {
                            TimeoutInterval = timeout;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    loBrilanixClientKey.Close();
                }
            }

            return TimeoutInterval;
        }

        /// <summary>
        /// Sends a GET and blocks until the response arrives, the watchdog fires or the request is
        /// aborted. It throws COMException with ERROR_TIMEOUT on timeout, and WebException carrying
        /// the status on transport failures other than ProtocolError. It returns normally after an
        /// abort or a completed response, leaving the status and body in the fields.
        /// </summary>
        public void CreateGetHttpResponse(string url, string cookie, string nonce, string signature, string instanceID)
        {
            if (isAbort)
            {
                return;
            }
            webStatus = WebExceptionStatus.Success;
            /*
             * httpsで始まるURLであれば
             */
            if (url.StartsWith(ConstData.HTTPS, StringComparison.OrdinalIgnoreCase))
            {
                // ServicePointManager's callback is process-wide, so this replaces it for every
                // request in the application domain; the replacement accepts a certificate only
                // when SslPolicyErrors is None.
                ServicePointManager.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

                // HttpWebRequestの作成　プロトコルは1.0であること。
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }

            // メソッドに GET を設定します。
            request.Method = ConstData.HTTP_GET_METHOD;

            // ContentType を設定します。
            request.ContentType = ConstData.HTTP_CONTENT_TYPE;

            // UserAgent を設定します。
            request.UserAgent = ConstData.HTTP_USER_AGENT;

            // http timeout を設定します。
            request.Timeout = ConstData.HTTP_TIMEOUT;
            // The InstanceId header is omitted when the caller has none, while Nonce and Signature
            // are always added.
            if (!string.IsNullOrEmpty(instanceID))
            {
                request.Headers.Add(ConstData.HTTP_HEADER_InstanceId, instanceID);
            }
            request.Headers.Add(ConstData.HTTP_NONCE, nonce);
            request.Headers.Add(ConstData.HTTP_SIGNATURE, signature);
            if (cookie != null)
            {
                // The token is prefixed here. The signing string in GetOrderedStringInRequest adds
                // the same prefix, so the dictionary must hold the bare token for the signature to
                // match.
                cookie = "Bearer " + cookie;
                request.Headers.Add(HttpRequestHeader.Authorization, cookie);
            }

            // client id を設定します。
            request.Headers.Add(ConstData.CLIENT_ID_KEY, ConstData.CLIENT_ID);
            // プロキシの設定を確認し、設定されていれば、適用させます。
            string sUseFlag = UtilityHelper.ReadStringRegister(Registry.CurrentUser,
                      ConstData.PROXY_KEY, ConstData.PROXY_USEFLAG);
            // ReadStringRegister gives an empty string for a missing key or value, which leaves
            // iUseFlag at 0 and the default proxy in place. "1" selects CreateProxy, while
            // non-numeric text makes int.Parse throw FormatException out of this method.
            int iUseFlag = 0;

            if (sUseFlag != null && sUseFlag.Length != 0)
                iUseFlag = int.Parse(sUseFlag);
            if (iUseFlag != 0)
            {
                request.Proxy = UtilityHelper.CreateProxy();
            }

            int iTimeout = GetTimeoutInterval() * 1000;

            // HttpWebRequestにタイムアウト設定しても効かない場合があるため
            // 別途タイムアウト監視スレッドを作成する
            isCompleted = false;
            // isCompleted is cleared before this call because RequestCompleted may run before
            // BeginGetResponse returns; clearing it afterwards could erase a completion that
            // already happened.
            IAsyncResult ir = request.BeginGetResponse(new AsyncCallback(RequestCompleted), request);

            Timeout = false;
            // The timeout callback sets Timeout and then aborts the request. It is registered
            // once, so it fires at most once.
            ThreadPool.RegisterWaitForSingleObject(ir.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), request, iTimeout, true);

            while (!isCompleted)
            {
                Thread.Sleep(10);
                if (Timeout)
                {
                    //request.Abort()はDidAbort()なので結果取得待ちをする必要なし
                    throw new COMException(string.Empty, ConstData.ERROR_TIMEOUT);
                }
                else if (isAbort)
                {
                    // Abort makes RequestCompleted run. Because isAbort is set, that method only
                    // marks the status OK, so IsRequestError reports no error for the aborted
                    // request.
                    request.Abort();
                    return;
                }
            }

            // Reached only through completion. A transport failure without a response, such as a
            // name-resolution or connection failure, surfaces here with its WebExceptionStatus,
            // and the body and status fields keep their earlier values.
            if (isCompleted &&
                (webStatus != WebExceptionStatus.Success) &&
                (webStatus != WebExceptionStatus.ProtocolError))
            {
                throw new WebException(string.Empty, webStatus);
            }
        }

        /// <summary>
        /// Json文字列をリクエストボディとしてHttp Post通信する
        /// </summary>
        public void CreatePostHttpResponse(string url, string jsonBody, string cookie, string nonce, string signature, string instanceID)
        {
            // Follows the same flow as CreateGetHttpResponse, except for the method and the UTF-8
            // JSON body written before the response wait. A null jsonBody makes
            // Encoding.UTF8.GetBytes throw ArgumentNullException, and an aborted instance again
            // returns without sending.
            if (isAbort)
            {
                return;
            }
            webStatus = WebExceptionStatus.Success;
            /*
             * httpsで始まるURLであれば
             */
            if (url.StartsWith(ConstData.HTTPS, StringComparison.OrdinalIgnoreCase))
            {
                ServicePointManager.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

                // HttpWebRequestの作成　プロトコルは1.0であること。
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ProtocolVersion = HttpVersion.Version10;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }


            // メソッドに POST を設定します。
            request.Method = ConstData.HTTP_POST_METHOD;

            // ContentType を設定します。
            request.ContentType = ConstData.HTTP_CONTENT_TYPE;

            // UserAgent を設定します。
            request.UserAgent = ConstData.HTTP_USER_AGENT;

            // http timeout を設定します。
            request.Timeout = ConstData.HTTP_TIMEOUT;

            // cookieを設定します。
            if (!string.IsNullOrEmpty(instanceID))
            {
                request.Headers.Add(ConstData.HTTP_HEADER_InstanceId, instanceID);
            }
            request.Headers.Add(ConstData.HTTP_NONCE, nonce);
            request.Headers.Add(ConstData.HTTP_SIGNATURE, signature);
            if (cookie != null)
            {
                cookie = "Bearer " + cookie;
                request.Headers.Add(HttpRequestHeader.Authorization, cookie);
            }

            // client id を設定します。
            request.Headers.Add(ConstData.CLIENT_ID_KEY, ConstData.CLIENT_ID);

            // プロキシの設定を確認し、設定されていれば、適用させます。
            string sUseFlag = UtilityHelper.ReadStringRegister(Registry.CurrentUser,
                      ConstData.PROXY_KEY, ConstData.PROXY_USEFLAG);
            int iUseFlag = 0;

            if (sUseFlag != null && sUseFlag.Length != 0)
                iUseFlag = int.Parse(sUseFlag);
            if (iUseFlag != 0)
            {
                request.Proxy = UtilityHelper.CreateProxy();
            }

            // 送信するデータを設定する
            byte[] postData = System.Text.Encoding.UTF8.GetBytes(jsonBody);

            // RequestStreamを取得して、送信データを書き込む
            using (Stream ostream = request.GetRequestStream())
            {
                // GetRequestStream and this write run synchronously before the watchdog exists.
                // Only HttpWebRequest.Timeout (30 s) bounds them, and their exceptions reach the
                // caller unchanged.
                ostream.Write(postData, 0, postData.Length);
            }
            int iTimeout = GetTimeoutInterval() * 1000;

            // HttpWebRequestにタイムアウト設定しても効かない場合があるため
            // 別途タイムアウト監視スレッドを作成する
            isCompleted = false;
            // Same ordering as in CreateGetHttpResponse: isCompleted is cleared before
            // BeginGetResponse, and Timeout is reset before the watchdog is registered.
            IAsyncResult ir = request.BeginGetResponse(new AsyncCallback(RequestCompleted), request);

            Timeout = false;
            ThreadPool.RegisterWaitForSingleObject(ir.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), request, iTimeout, true);

            while (!isCompleted)
            {
                Thread.Sleep(10);
                if (Timeout)
                {
                    //request.Abort()はDidAbort()なので結果取得待ちをする必要なし
                    throw new COMException(string.Empty, ConstData.ERROR_TIMEOUT);
                }
                else if (isAbort)
                {
                    request.Abort();
                    return;
                }
            }

            if (isCompleted && webStatus != WebExceptionStatus.Success &&
                webStatus != WebExceptionStatus.ProtocolError)
            {
                throw new WebException(string.Empty, webStatus);
            }
        }

        /// <summary>
        /// HttpResponseから文字コードを指定して、レスポンスで返ってきた文字列を取り出す
        /// </summary>
        /// <param name="webresponse">HttpResponse</param>
        /// <returns>レスポンスで取得した文字列</returns>
        private string GetResponseString(HttpWebResponse webresponse)
        {
            // Any exception while reading, such as a connection dropped mid-body, yields an empty
            // string instead of propagating, so the status code is still recorded alongside an
            // empty body.
            try
            {
                using (Stream loResponseStream = webresponse.GetResponseStream())
                {
                    // 取得したレスポンスストリームからresquest時に指定した文字コードで文字列を取り出す
                    StreamReader reader = new StreamReader(loResponseStream, Encoding.UTF8);
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        private void TimeoutCallback(Object state, Boolean timedOut)
        {
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    // Timeout is raised before Abort so that it is already visible when the abort
                    // wakes RequestCompleted.
                    Timeout = true;
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// May be called from another thread during a Create…HttpResponse call; the polling loop
        /// then aborts the HttpWebRequest within about 10 ms and returns without throwing.
        /// </summary>
        public void AbortRequest()
        {
            isAbort = true;
            // A request aborted before its callback runs reports no error either.
            httpStatusCode = HttpStatusCode.OK;
        }


        private bool CheckValidationResult(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// Runs on the callback thread with the request as AsyncState. A null result or an aborted
        /// instance only sets OK, leaving isCompleted false for the loop's abort check. A normal
        /// response, or a WebException carrying a response such as a 404, records status and body.
        /// A WebException without a response only sets isCompleted, so the caller throws on
        /// webStatus.
        /// </summary>
        private void RequestCompleted(IAsyncResult asyncResult)
        {
            if (asyncResult == null || isAbort)
            {
                httpStatusCode = HttpStatusCode.OK;
                return;
            }
            HttpWebResponse loResponse = null;
            try
            {
                loResponse = ((HttpWebRequest)(asyncResult.AsyncState)).EndGetResponse(asyncResult)
                    as HttpWebResponse;

                httpStatusCode = loResponse.StatusCode;
                jsonString = GetResponseString(loResponse);
                isCompleted = true;
            }
            catch (WebException webex)
            {
                webStatus = webex.Status;
                if (webStatus == WebExceptionStatus.Success || 
                   webex.Response != null)
                {
                    HttpWebResponse loErrResponse = (HttpWebResponse)(webex.Response);
                    if (loErrResponse != null)
                    {
                        httpStatusCode = loErrResponse.StatusCode;
                        jsonString = GetResponseString(loErrResponse);
                        isCompleted = true;
                    }
                }
                else
                {
                    isCompleted = true;
                }
            }
        }

        public string GetJsonString()
        {
            return jsonString;
        }

        /// <summary>
        /// Only 200 counts as success, so 201 or 204 still report an error. After AbortRequest the
        /// status is OK and no error is reported.
        /// </summary>
        public bool IsRequestError()
        {
            if (httpStatusCode == HttpStatusCode.OK)
            {
                return false;
            }
            return true;
        }

        public bool isAbortRequest()
        {
            return isAbort;
        }
    }
}
