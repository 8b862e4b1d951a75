/*
 * Requests an instance id and key from the server. SendRequest builds the endpoint from the
 * machine-wide registry host, signs the request with SIGN_KEY as an HMAC over an ordered string of
 * its fields, and sends a GET through httpHelper. GetInstanceInfo then reads the response held by
 * that same httpHelper. A non-200 status is parsed into errorCode and errorMessage and raised
 * through UtilityHelper.ThrowErrorException, an aborted request yields null, and otherwise the
 * body becomes an InstanceObject. AbortRequest can be called while a request is in flight to
 * cancel it.
 */
using DWLocationInfoServiceLib.DataStruct;
using DWLocationInfoServiceLib.FentaDex;
using DWLocationInfoServiceLib.Utility;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
namespace DWLocationInfoServiceLib {
    /// <summary>
    /// apply api処理クラス
    /// </summary>
    internal class ApplySecurityHelper {
        /// <summary>
        /// クライアントID
        /// </summary>
        private const string CLIENT_ID = "YOUR_CLIENT_ID";

        /// <summary>
        /// 署名キー
        /// </summary>
        private const string SIGN_KEY = "YOUR_SIGN_KEY";

        /// <summary>
        /// 不正なレスポンスのエラーコード
        /// </summary>
        private const int ERROR_INVALID_RESPONSE = -2147220481;

        /// <summary>
        /// 不正なURLのエラーコード
        /// </summary>
        private const int ERROR_INVALID_URL = -2147221501;

        /// <summary>
        /// エラーコード
        /// </summary>
        private int errorCode;

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Httpリクエストを転送する為のヘルパー
        /// </summary>
        private HttpHelper httpHelper;

        #region Definition Constructor Method
        /// <summary>
        /// Construction Method.
        /// </summary>
        public ApplySecurityHelper() {
            //TLS1.1 TLS1.2 を使用できるようにする
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // One HttpHelper per instance: SendRequest sends through it and GetInstanceInfo reads
            // the response from it, so both must use the same object.
            httpHelper = new HttpHelper();
        }
        #endregion

        #region	Define Instance Method
        /// <summary>
        /// Cancels through the shared httpHelper; LocationInfoEntryServiceImp.Cancel calls this on
        /// its current helper.
        /// </summary>
        public void AbortRequest() {
            httpHelper.AbortRequest();
        }

        public void GetInstanceInfo(out InstanceObject instanceObj) {
            // Null is the result on the abort and error-return paths, and GetTenantList treats a
            // null result as an aborted request and stops.
            instanceObj = null;
            //インスタンス申請リクエストをサーバーに送信する
            SendRequest();
            //レスポンスのJSON文字列取得
            string jsonString = httpHelper.GetJsonString();
            //ステータスコードが 200 でない場合JSON文字列を解析してエラーコードを取得する
            if (httpHelper.IsRequestError()) {
                try {
                    // Malformed error JSON, or a null deserialized object whose code is then read,
                    // makes this throw, and the caller sees ERROR_INVALID_RESPONSE instead of the
                    // parse error.
                    ParseErrorJsonString(jsonString);
                } catch (Exception) {
                    throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                }
                //エラーコードからCOMExceptionをスローする
                UtilityHelper.ThrowErrorException(errorCode);
                // Keeps instanceObj null if ThrowErrorException returns without throwing for this
                // code.
                return;
            }
            //リクエストが中止された場合は終了する
            if (httpHelper.isAbortRequest()) {
                // An aborted request returns here with instanceObj still null and no exception.
                return;
            }
            try {
                //インスタンス情報の取得処理
                instanceObj = ParseResultJsonString(jsonString);
            } catch (Exception) {
                // Any deserialization failure is reported as ERROR_INVALID_RESPONSE.
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
        }

        /// <summary>
        /// sends the request.
        /// </summary>
        private void SendRequest() {
            //エンドポイントURLの取得
            string endPointURL = UtilityHelper.ReadStringRegister(Registry.LocalMachine, ConstData.HOST_URL, ConstData.SERVER_NAME);
            if ((endPointURL.Length > 0) && (endPointURL.Substring(endPointURL.Length - 1, 1).CompareTo("/") != 0)) {
                endPointURL = endPointURL + "/";
            }
            endPointURL += ConstData.GetINSTANCE_URL;
            //URLチェック
            if (!UtilityHelper.IsUrl(endPointURL)) {
                // Rejected before any token, nonce or signature is produced.
                throw new COMException(string.Empty, ERROR_INVALID_URL);
            }
            //Nounceの作成
            string nonce = UtilityHelper.CreateNonce();
            //HMACの作成
            string hmacString = string.Empty;
            //普通認証情報の取得
            string tokenId = GetTokenID(false);
            //署名データを作成する
            Dictionary<string, string> dicStringInRequest = new Dictionary<string, string>()
            {
                {ConstData.HTTP_HEADER_METHOD, ConstData.HTTP_GET_METHOD },
                {ConstData.HTTP_HEADER_UserAgent, ConstData.HTTP_USER_AGENT },
                {ConstData.HTTP_HEADER_Authorization, tokenId },
                {ConstData.CLIENT_ID_KEY, CLIENT_ID },
                {ConstData.HTTP_NONCE, nonce },
                {ConstData.HTTP_URL, endPointURL },
            };
            // The key names, including "HttpMethed", and the ControllerType decide what
            // GetOrderedStringInRequest produces. Changing them changes the signature the server
            // has to match.
            string strDataSign = UtilityHelper.GetOrderedStringInRequest(dicStringInRequest, ControllerType.INSTANCE_APPLY);
            // Uses the fixed SIGN_KEY, whereas the tenant-list request signs with the per-user
            // instance key.
            hmacString = UtilityHelper.Sign(SIGN_KEY, strDataSign);
            // An empty signature stops the send with ERROR_INVALID_RESPONSE.
            if (string.IsNullOrEmpty(hmacString)) {
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
            //アップリケーションセキュリティAPIにリクエストを送信する
            httpHelper.CreateGetHttpResponse(endPointURL, tokenId, nonce, hmacString, null);
        }

        /// <summary>
        /// アップリケーションセキュリティAPIから戻されたエラー値のJson文字列を解析する
        /// </summary>
        /// <param name="jsonString"> Json文字列</param>
        private void ParseErrorJsonString(string jsonString) {
            ErrorObject errObj = (ErrorObject)JsonConvert.DeserializeObject(jsonString, typeof(ErrorObject));
            errorCode = errObj.code;
            errorMessage = errObj.message;
        }

        /// <summary>
        /// アップリケーションセキュリティAPIから戻されたJson文字列を解析する
        /// </summary>
        /// <param name="jsonString">Json文字列</param>
        private InstanceObject ParseResultJsonString(string jsonString) {
            // A JSON literal null deserializes to null here, and GetInstanceInfo then returns
            // null, which its caller treats like an abort.
            InstanceObject retObj = (InstanceObject)JsonConvert.DeserializeObject(jsonString, typeof(InstanceObject));
            return retObj;
        }

        /// <summary>
        /// Session idを取得する
        /// </summary>
        /// <param name="background">ダイアログ表示制御の有無</param>
        /// <returns>tokenId</returns>
        private string GetTokenID(bool background) {
            string strTokenId = string.Empty;
            try {
                // The token comes from the shared TokenMgr singleton, which is handed this
                // instance's httpHelper.
                strTokenId = TokenMgr.Instance.GetTokenId(httpHelper);
            } catch (COMException) {
                strTokenId = string.Empty;
                // A COMException from the token fetch propagates unchanged through SendRequest and
                // out of GetInstanceInfo.
                throw;
            }
            return strTokenId;
        }
        #endregion
    }
}
