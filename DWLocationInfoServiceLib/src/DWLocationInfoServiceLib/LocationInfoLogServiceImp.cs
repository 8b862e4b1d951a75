/*
 * Registers document location log entries and searches them by tray ID or document ID through a
 * COM-visible service that calls a REST endpoint. Each public method builds a URL from the
 * endpoint returned by GetEndPointURL and hands it to SendRequest. SendRequest signs the request
 * with an instance key from the current user's registry, sends it through the shared httpHelper,
 * and turns failures into COMException codes. The search methods then map the returned JSON into
 * result arrays. CancelSearch acts on the same httpHelper instance, so a canceled search returns
 * with its out parameters still at their defaults.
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
    /// LocationInfoLog(Server CLSID)の処理クラス
    /// </summary>
    [ComVisible(true), Guid("48093B4C-27D0-4681-98A9-50C378121D13")]
    public class LocationInfoLogServiceImp : ILocationInfoLogService {
        /// <summary>
        /// クライアントID
        /// </summary>
        private const string CLIENT_ID = "YOUR_CLIENT_ID";

        /// <summary>
        /// インスタンス情報のレジストリキー
        /// </summary>
        private const string INSTANCE_REGISTER = @"Software\DRAVONOR\DocuWorks\DocuWorks Service Client\Instance";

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
        public LocationInfoLogServiceImp() {
            //TLS1.1 TLS1.2 を使用できるようにする
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // One helper is kept for the object's lifetime because CancelSearch has to reach the
            // request that SendRequest is running; a new helper per call would leave nothing to
            // abort.
            httpHelper = new HttpHelper();
        }
        #endregion

        #region Implement ILocationInfoLogService Interface.
        /// <summary>
        /// 位置情報を登録する
        /// </summary>
        /// <param name="tenantID">テナントID</param>
        /// <param name="registerData">登録する位置情報</param>
        public void RegisterLocationInfoData(string tenantID, RegisterData registerData) {
            // The RegisterData fields are copied into the serializable object, with the tray
            // fields nested under Tray and the page count moved into documentPages, so the JSON
            // shape follows RegisterDataObject rather than RegisterData.
            RegisterDataObject registerObject = new RegisterDataObject() {
                documentId = registerData.documentID,
                generationId = registerData.generationID,
                parentId = registerData.parentID,
                documentName = registerData.documentName,
                documentPages = registerData.pageCount,
                operationDate = registerData.operationDate,
                operationType = registerData.operationType,
                Tray = new TrayInfoObject() {
                    id = registerData.trayID,
                    name = registerData.trayName,
                    uri = registerData.trayUri,
                    pluginId = registerData.pluginID,
                },
                documentStatus = registerData.documentStatus,
                OperationClient = registerData.operationClientID,
            };
            // A non-empty endpoint already ends in "/", so the tenant path from
            // ConstData.PUTLOG_URL is appended directly.
            string url = GetEndPointURL() + string.Format(ConstData.PUTLOG_URL, tenantID);
            // A non-null body makes SendRequest sign and send this as a POST; the returned string
            // is ignored, so success means no exception was thrown.
            SendRequest(ControllerType.LOG_REGISTER, url, JsonConvert.SerializeObject(registerObject));
        }

        /// <summary>
        /// トレイIDを指定して位置情報を検索する
        /// </summary>
        public void SearchLocationInfoDataForTray(string tenantID, SearchTrayConditionInfo searchCondition,
            out int totalCount, out bool isLimited, out SearchTrayResultItem[] searchResult) {
            // Defaults are set first so that a canceled request returns a total of 0, not limited,
            // and a null result array.
            totalCount = 0;
            isLimited = false;
            searchResult = null;
            // Each condition becomes one name=value pair joined with "&". Text values are escaped
            // and null becomes empty, e.g. a trayID of "a b" gives "a%20b", while the numeric
            // fields are formatted as they are.
            string url = GetEndPointURL() + string.Format(ConstData.GetLOG_TRAYID_URL, tenantID) + string.Join("&",
                string.Format(ConstData.TRAYID, Uri.EscapeDataString(searchCondition.trayID ?? string.Empty)),
                string.Format(ConstData.USERTYPE, searchCondition.userType),
                string.Format(ConstData.SEARCHTYPE, searchCondition.searchType),
                string.Format(ConstData.DATEFROM, Uri.EscapeDataString(searchCondition.dateFrom ?? string.Empty)),
                string.Format(ConstData.DATETO, Uri.EscapeDataString(searchCondition.dateTo ?? string.Empty)),
                string.Format(ConstData.STARTINDEX, searchCondition.startIndex),
                string.Format(ConstData.MAXCOUNT, searchCondition.maxCount));
            // A null body is what makes SendRequest use GET; a null return means the request was
            // aborted through CancelSearch.
            string jsonString = SendRequest(ControllerType.LOG_HISTORY_TRAY, url, null);
            //リクエストが中止された場合は終了する
            if (jsonString == null) {
                return;
            }
            try {
                // Any failure while mapping, including a JSON null result or a missing items array
                // whose Length throws, is caught below and reported as ERROR_INVALID_RESPONSE.
                SearchTrayResultObject resultObject = (SearchTrayResultObject)JsonConvert.DeserializeObject(jsonString, typeof(SearchTrayResultObject));
                // The output array has one element per returned item, so an empty items array
                // yields an empty, non-null result.
                SearchTrayResultItem[] items = new SearchTrayResultItem[resultObject.items.Length];
                for (int index = 0; index < items.Length; index++) {
                    SearchTrayResultItemObject item = resultObject.items[index];
                    items[index].documentID = item.documentId;
                    items[index].generationID = item.generationId;
                    items[index].documentName = item.documentName;
                    items[index].lastDate = item.lastDate;
                    items[index].lastUserName = item.lastUserName;
                    items[index].lastLocationType = item.lastLocationType;
                    items[index].lastLocationName = item.lastLocationName;
                    items[index].operationDate = item.operationDate;
                    items[index].operationUserName = item.operationUserName;
                }
                // The outputs are assigned only after every item is mapped, so a failure part way
                // through leaves them at their defaults.
                totalCount = resultObject.total;
                isLimited = resultObject.limited;
                searchResult = items;
            } catch (Exception) {
                // The original exception is dropped; only the invalid-response code reaches the
                // COM caller.
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
        }

        /// <summary>
        /// ドキュメントIDを指定して位置情報を検索する
        /// </summary>
        public void SearchLocationInfoDataForDocument(string tenantID, string documentID, out SearchDocumentResultItem[] searchResult) {
            searchResult = null;
            // The document ID is escaped like the tray search values, and a null ID becomes an
            // empty parameter value.
            string url = GetEndPointURL() + string.Format(ConstData.GetLOG_DOCID_URL, tenantID)
                + string.Format(ConstData.DOCUMENTID, Uri.EscapeDataString(documentID ?? string.Empty));
            // Uses GET with the LOG_HISTORY_DOC signing order; null again means the request was
            // aborted.
            string jsonString = SendRequest(ControllerType.LOG_HISTORY_DOC, url, null);
            //リクエストが中止された場合は終了する
            if (jsonString == null) {
                return;
            }
            try {
                SearchDocumentResultObject resultObject = (SearchDocumentResultObject)JsonConvert.DeserializeObject(jsonString, typeof(SearchDocumentResultObject));
                // Same mapping rules as the tray search: an empty items array gives an empty
                // result, and a missing one becomes ERROR_INVALID_RESPONSE.
                SearchDocumentResultItem[] items = new SearchDocumentResultItem[resultObject.items.Length];
                for (int index = 0; index < items.Length; index++) {
                    SearchDocumentResultItemObject item = resultObject.items[index];
                    items[index].generationID = item.generationId;
                    items[index].parentID = item.parentId;
                    items[index].documentName = item.documentName;
                    items[index].trayName = item.trayName;
                    items[index].operationDate = item.operationDate;
                    items[index].operationUserName = item.operationUserName;
                    items[index].operationType = item.operationType;
                }
                searchResult = items;
            } catch (Exception) {
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
        }

        /// <summary>
        ///検索リクエストを中止する
        /// </summary>
        public void CancelSearch() {
            // Aborts whatever request the shared helper is running. SendRequest then sees
            // isAbortRequest() and returns null, which both search methods treat as a canceled
            // search.
            httpHelper.AbortRequest();
        }
        #endregion

        #region Define Instance Method
        /// <summary>
        /// 署名付きリクエストを送信し、レスポンスのJSON文字列を返す
        /// </summary>
        /// <param name="controllerType">リクエストの種類</param>
        /// <param name="url">URL</param>
        /// <param name="jsonBody">POSTの本文(GETはnull)</param>
        /// <returns>JSON文字列(中止された場合はnull)</returns>
        private string SendRequest(ControllerType controllerType, string url, string jsonBody) {
            //URLチェック
            if (!UtilityHelper.IsUrl(url)) {
                // An invalid URL fails here, before any token is requested or registry value read.
                throw new COMException(string.Empty, ERROR_INVALID_URL);
            }
            try {
                // The token is fetched through the same helper before signing, because it is both
                // a signed field and a value sent with the request.
                string tokenId = TokenMgr.Instance.GetTokenId(httpHelper);
                // The instance ID and key come from the current user's hive; the key is used only
                // to compute the signature and is not passed to the helper.
                string instanceId = UtilityHelper.ReadStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_ID);
                string instanceKey = UtilityHelper.ReadStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_KEY);
                //Nounceの作成
                string nonce = UtilityHelper.CreateNonce();
                //署名データを作成する
                Dictionary<string, string> dicStringInRequest = new Dictionary<string, string>()
                {
                    {ConstData.HTTP_HEADER_METHOD, jsonBody == null ? ConstData.HTTP_GET_METHOD : ConstData.HTTP_POST_METHOD },
                    {ConstData.HTTP_HEADER_UserAgent, ConstData.HTTP_USER_AGENT },
                    {ConstData.HTTP_HEADER_Authorization, tokenId },
                    {ConstData.HTTP_HEADER_InstanceId, instanceId },
                    {ConstData.CLIENT_ID_KEY, CLIENT_ID },
                    {ConstData.HTTP_NONCE, nonce },
                    {ConstData.HTTP_URL, url },
                };
                // The body is signed only for POST, so GET and POST produce different signing
                // input for the same URL.
                if (jsonBody != null) {
                    dicStringInRequest.Add(ConstData.HTTP_BODY, jsonBody);
                }
                // The controller type selects how the collected values are ordered into the string
                // to sign, so each request kind must pass its own type.
                string strDataSign = UtilityHelper.GetOrderedStringInRequest(dicStringInRequest, controllerType);
                string hmacString = UtilityHelper.Sign(instanceKey, strDataSign);
                if (string.IsNullOrEmpty(hmacString)) {
                    // An empty signature stops the request here instead of sending it unsigned.
                    throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                }
                // The same token, nonce, signature and instance ID used for signing are handed to
                // the helper, and the method chosen here matches the one put into the signing
                // data.
                if (jsonBody == null) {
                    httpHelper.CreateGetHttpResponse(url, tokenId, nonce, hmacString, instanceId);
                } else {
                    httpHelper.CreatePostHttpResponse(url, jsonBody, tokenId, nonce, hmacString, instanceId);
                }
            } catch (WebException ex) {
                // The COM code is an offset plus the WebExceptionStatus value, e.g. ConnectFailure
                // (2) gives OFFSET_WEBEXCEPTION_ERRORCODE + 2; unchecked lets the sum wrap instead
                // of throwing if it overflows an int.
                int ret = unchecked((int)(ConstData.OFFSET_WEBEXCEPTION_ERRORCODE + (int)ex.Status));
                throw new COMException(string.Empty, ret);
            } catch (COMException) {
                // COMExceptions, such as the empty-signature case, are rethrown unchanged so the
                // general handler below does not replace their code.
                throw;
            } catch (Exception) {
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
            // The body is read even when the request failed, because an error response carries an
            // ErrorObject JSON.
            string jsonString = httpHelper.GetJsonString();
            //ステータスコードが 200 でない場合
            if (httpHelper.IsRequestError()) {
                try {
                    // The server's code and message are kept in the fields; only a body that
                    // cannot be read as ErrorObject becomes ERROR_INVALID_RESPONSE.
                    ErrorObject errObj = (ErrorObject)JsonConvert.DeserializeObject(jsonString, typeof(ErrorObject));
                    errorCode = errObj.code;
                    errorMessage = errObj.message;
                    // For these two server codes the stored instance information is cleared before
                    // ThrowErrorException is called.
                    if (errorCode == ConstData.ERROR_AP_NOTEXIST_INSTANCEKEY || errorCode == ConstData.ERROR_AP_INSTANCEID_ISNULL) {
                        UtilityHelper.CleanInstanceInfo();
                    }
                } catch (Exception) {
                    throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                }
                // Called outside the try, so whatever it raises is not converted into
                // ERROR_INVALID_RESPONSE by the catch above.
                UtilityHelper.ThrowErrorException(errorCode);
            }
            //リクエストが中止された場合
            if (httpHelper.isAbortRequest()) {
                // The error status is checked before the abort flag, so an aborted request that
                // produced an error status still reports the error; otherwise null tells the
                // callers the request was canceled.
                return null;
            }
            return jsonString;
        }

        /// <summary>
        /// エンドポイントURLを取得する(末尾は/)
        /// </summary>
        private string GetEndPointURL() {
            // Read from the local machine hive, unlike the per-user instance values.
            string endPointURL = UtilityHelper.ReadStringRegister(Registry.LocalMachine, ConstData.HOST_URL, ConstData.SERVER_NAME);
            if ((endPointURL.Length > 0) && (endPointURL.Substring(endPointURL.Length - 1, 1).CompareTo("/") != 0)) {
                endPointURL = endPointURL + "/";
            }
            return endPointURL;
        }
        #endregion
    }
}
