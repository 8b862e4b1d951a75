/*
 * COM-visible implementation of ILocationInfoEntryService that fetches the tenant list for the
 * current user. GetTenantList first makes sure an instance id and key are stored under the user's
 * registry key. When UtilityHelper.CheckAfterFourHourAM returns true or no key exists, it asks
 * ApplySecurityHelper for new ones and writes the id, the key and the date. It then obtains a
 * token from TokenMgr, and SendRequestForTenantList signs a GET to the entry URL with the stored
 * instance key and sends it through httpHelper. GetTenantList parses that response as either a
 * server error or the tenant list. Cancel aborts whichever requests are in flight, and failures
 * reach the COM caller as a COMException carrying an HRESULT.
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
    /// LocationInfoEntry_200(Server CLSID)の処理クラス
    /// </summary>
    [ComVisible(true), Guid("2C127CB4-E523-4dc1-898C-B1249EE9E234")]
    public class LocationInfoEntryServiceImp : ILocationInfoEntryService {
        /// <summary>
        /// クライアントID
        /// </summary>
        private const string CLIENT_ID = "YOUR_CLIENT_ID";

        /// <summary>
        /// サービスクライアントのレジストリキー
        /// </summary>
        private const string SERVICE_CLIENT_REGISTER = @"Software\DRAVONOR\DocuWorks\DocuWorks Service Client";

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
        /// <summary>
        /// アプリケーションセキュリティAPIのHelper
        /// </summary>
        private ApplySecurityHelper _applySecurityHelper;
        #region Definition Constructor Method
        /// <summary>
        /// Construction Method.
        /// </summary>
        public LocationInfoEntryServiceImp() {
            //TLS1.1 TLS1.2 を使用できるようにする
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Only the HttpHelper is created here; _applySecurityHelper stays null until
            // GetTenantList needs a new instance.
            httpHelper = new HttpHelper();
        }
        #endregion

        #region Implement ILocationInfoEntryService Information Service Interface.
        /// <summary>
        /// テナント一覧情報をサーバーから取得する
        /// </summary>
        /// <param name="tenantItems">a Tenant List Information.</param>
        public void GetTenantList(out TenantItem[] tenantItems) {
            try {
                // Assigned first so that every early return leaves the out parameter null.
                tenantItems = null;
                //インスタンスIDとインスタンスキーを取得していないまたは有効期限が切れた場合、
                //インスタンス取得処理を行う
                string jsonString;
                // The instance is refreshed when either check asks for it; otherwise the stored id
                // and key are reused without contacting the instance endpoint.
                if (UtilityHelper.CheckAfterFourHourAM() || !UtilityHelper.CheckSecurityKeyExist()) {
                    InstanceObject instanceObject = null;
                    // A new helper is created for each refresh and kept in the field so that
                    // Cancel can abort the instance request while it runs.
                    _applySecurityHelper = new ApplySecurityHelper();
                    _applySecurityHelper.GetInstanceInfo(out instanceObject);
                    //リクエストが中止された場合は終了する
                    if (instanceObject == null) {
                        // A null result means the instance request was aborted, so nothing is
                        // written and tenantItems stays null.
                        return;
                    }
                    //現在ユーザーのレジストリにInstanceのキーが存在していない場合、作成
                    if (!UtilityHelper.RegisterKeyIsExist(Registry.CurrentUser, SERVICE_CLIENT_REGISTER, ConstData.SECURITY_INSTANCE_KEY_DIR)) {
                        //レジストリ作成
                        UtilityHelper.CreateKeyRegister(Registry.CurrentUser, SERVICE_CLIENT_REGISTER, ConstData.SECURITY_INSTANCE_KEY_DIR);
                    }
                    //instance_idをレジストリに格納する。
                    UtilityHelper.WriteStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_ID, instanceObject.instance_id);
                    //instance_keyをレジストリに格納する。
                    UtilityHelper.WriteStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_KEY, instanceObject.instance_key);
                    //現在日時をレジストリに格納する。
                    DateTime now = DateTime.Now;
                    // Month and day are not zero-padded, so month 3 and day 7 give a value ending
                    // in "-3-7".
                    string currentDate = string.Format("{0}-{1}-{2}", now.Year, now.Month, now.Day);
                    // Written last, after the id and the key.
                    UtilityHelper.WriteStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_CURRENTTIME, currentDate);
                }
                //テナント一覧取得処理
                try {
                    bool dispFlag = false;
                    // dispFlag is passed to GetTokenID as its background argument.
                    string tokenId = GetTokenID(dispFlag);
                    SendRequestForTenantList(tokenId);
                } catch (WebException ex) {
                    // The HRESULT is OFFSET_WEBEXCEPTION_ERRORCODE plus the WebExceptionStatus
                    // value, so a Timeout adds 14. The unchecked context lets the sum wrap instead
                    // of throwing if it passes the int range.
                    int ret = unchecked((int)(ConstData.OFFSET_WEBEXCEPTION_ERRORCODE + (int)ex.Status));
                    throw new COMException(string.Empty, ret);
                } catch (COMException) {
                    // Must come before catch (Exception), because COMException derives from
                    // Exception. This keeps codes such as ERROR_INVALID_URL and token errors
                    // intact.
                    throw;
                } catch (Exception) {
                    // Any other failure while getting the token or sending is reported as
                    // ERROR_INVALID_RESPONSE.
                    throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                }
                // Reads the response that SendRequestForTenantList left in httpHelper.
                jsonString = httpHelper.GetJsonString();

                //ステータスコードが 200 でない場合 
                if (httpHelper.IsRequestError()) {
                    try {
                        ParseErrorJsonString(jsonString);
                        // For these two server errors the stored instance data is cleared before
                        // the error is raised, so a later call reruns the refresh branch if
                        // CheckSecurityKeyExist then finds no key.
                        if (errorCode == ConstData.ERROR_AP_NOTEXIST_INSTANCEKEY || errorCode == ConstData.ERROR_AP_INSTANCEID_ISNULL) {
                            UtilityHelper.CleanInstanceInfo();
                        }
                    } catch (Exception) {
                        // Also catches a failure inside CleanInstanceInfo, which is reported the
                        // same way.
                        throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                    }
                    // Turns the server's errorCode into the exception seen by the COM caller; the
                    // following return leaves tenantItems null if it does not throw.
                    UtilityHelper.ThrowErrorException(errorCode);
                    return;
                }
                //リクエストが中止された場合は終了する
                if (httpHelper.isAbortRequest()) {
                    // An aborted request returns with tenantItems null and no exception.
                    return;
                }
                try {
                    //Jsonデータを解析にテナント一覧を取得する
                    tenantItems = ParseResultJsonString(jsonString);
                } catch (Exception) {
                    // Malformed tenant JSON, or an index beyond the tenants list, is reported as
                    // ERROR_INVALID_RESPONSE.
                    throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
                }
            } catch (Exception) {
                // Rethrows with the original stack and adds no handling of its own.
                throw;
            }
        }

        /// <summary>
        ///リクエスト送信を中止する
        /// </summary>
        public void Cancel() {
            // Aborts the tenant request and, if a refresh has created one, the instance request.
            // GetTenantList then returns with tenantItems null when it sees the abort.
            httpHelper.AbortRequest();
            if (_applySecurityHelper != null) {
                _applySecurityHelper.AbortRequest();
            }
        }
        #endregion

        #region Define Instance Method
        /// <summary>
        /// Jsonデータを解析にテナント一覧を取得する
        /// </summary>
        /// <param name="jsonString">jsonString</param>
        /// <returns>テナント一覧</returns>
        private TenantItem[] ParseResultJsonString(string jsonString) {
            TenantListObject tenantList = (TenantListObject)JsonConvert.DeserializeObject(jsonString, typeof(TenantListObject));
            // total sets both the array size and the loop bound, so tenants must hold at least
            // total entries; a total of 0 gives an empty array.
            TenantItem[] retObj = new TenantItem[tenantList.total];
            for (int index = 0; index < tenantList.total; index++) {
                retObj[index].tenantID = tenantList.tenants[index].id;
                retObj[index].tenantName = tenantList.tenants[index].name;
            }
            return retObj;
        }

        /// <summary>
        /// Jsonデータを解析にエラーコードを取得する
        /// </summary>
        /// <param name="jsonString">JSON文字列</param>
        private void ParseErrorJsonString(string jsonString) {
            ErrorObject errObj = (ErrorObject)JsonConvert.DeserializeObject(jsonString, typeof(ErrorObject));
            errorCode = errObj.code;
            errorMessage = errObj.message;
        }

        /// <summary>
        /// テナント一覧を取得する
        /// </summary>
        /// <param name="tokenID">トークンID</param>
        private void SendRequestForTenantList(string tokenID) {
            // Reads the values GetTenantList stored under the user's Instance key, so its refresh
            // branch must have run at least once before.
            string instanceId = UtilityHelper.ReadStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_ID);
            string instanceKey = UtilityHelper.ReadStringRegister(Registry.CurrentUser, INSTANCE_REGISTER, ConstData.SECURITY_INSTANCE_KEY);
            //エンドポイントURLの取得
            string endPointURL = UtilityHelper.ReadStringRegister(Registry.LocalMachine, ConstData.HOST_URL, ConstData.SERVER_NAME);
            if ((endPointURL.Length > 0) && (endPointURL.Substring(endPointURL.Length - 1, 1).CompareTo("/") != 0)) {
                endPointURL = endPointURL + "/";
            }
            endPointURL += ConstData.ENTRY_URL;
            //URLチェック
            if (!UtilityHelper.IsUrl(endPointURL)) {
                throw new COMException(string.Empty, ERROR_INVALID_URL);
            }
            //Nounceの作成
            string nonce = UtilityHelper.CreateNonce();
            //HMACの作成
            string hmacString = string.Empty;
            //署名データを作成する
            Dictionary<string, string> dicStringInRequest = new Dictionary<string, string>()
            {
                {ConstData.HTTP_HEADER_METHOD, ConstData.HTTP_GET_METHOD },
                {ConstData.HTTP_HEADER_UserAgent, ConstData.HTTP_USER_AGENT },
                {ConstData.HTTP_HEADER_Authorization, tokenID },
                {ConstData.HTTP_HEADER_InstanceId, instanceId },
                {ConstData.CLIENT_ID_KEY, CLIENT_ID },
                {ConstData.HTTP_NONCE, nonce },
                {ConstData.HTTP_URL, endPointURL },
            };
            // Unlike the instance request, the signed fields include the instance id, and
            // ControllerType.ENTRY is passed instead of INSTANCE_APPLY.
            string strDataSign = UtilityHelper.GetOrderedStringInRequest(dicStringInRequest, ControllerType.ENTRY);
            // Signed with the instance key read above rather than a fixed key.
            hmacString = UtilityHelper.Sign(instanceKey, strDataSign);
            // An empty signature aborts with ERROR_INVALID_RESPONSE before anything is sent.
            if (string.IsNullOrEmpty(hmacString)) {
                throw new COMException(string.Empty, ERROR_INVALID_RESPONSE);
            }
            //アップリケーションセキュリティAPIにリクエストを送信する
            httpHelper.CreateGetHttpResponse(endPointURL, tokenID, nonce, hmacString, instanceId);
        }

        /// <summary>
        /// Session idを取得する
        /// </summary>
        /// <param name="background">ダイアログ表示制御の有無</param>
        /// <returns>tokenId</returns>
        private string GetTokenID(bool background) {
            string strTokenId = string.Empty;
            try {
                // Same token source as ApplySecurityHelper, and it is also given this instance's
                // httpHelper.
                strTokenId = TokenMgr.Instance.GetTokenId(httpHelper);
            } catch (COMException) {
                strTokenId = string.Empty;
                // The COMException propagates unchanged, and GetTenantList's catch (COMException)
                // passes it on to the caller.
                throw;
            }
            return strTokenId;
        }
        #endregion
    }
}
