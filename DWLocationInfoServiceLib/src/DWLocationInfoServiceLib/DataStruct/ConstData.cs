/*
 * Collects the literal settings shared by the location-info client, plus field-only classes for
 * tenant, log, error and instance data. HttpHelper takes the request method, content type, user
 * agent, timeout and header names from here. UtilityHelper takes the registry paths, value names
 * and HRESULT offset, and GetOrderedStringInRequest uses the header names as dictionary keys.
 * Every member is a const, so its value is copied into each assembly compiled against it and a
 * change reaches callers only after they are rebuilt.
 */
namespace DWLocationInfoServiceLib.DataStruct
{
    public class ConstData
    {
        /// <summary>
        /// Added as the ClientId header by both HttpHelper request methods;
        /// GetOrderedStringInRequest reads the same value from its dictionary under CLIENT_ID_KEY.
        /// </summary>
        public const string CLIENT_ID = "F1AAB0E9-5130-48D0-BE6F-02887E36AF5E";
        public const string CLIENT_ID_KEY = "ClientId";

        /* HTTPリクエスト定数 */
        public const string HTTP_GET_METHOD = "GET";
        public const string HTTP_POST_METHOD = "POST";
        public const string HTTP_USER_AGENT = "DocuWorksTray_200";
        public const string HTTP_CONTENT_TYPE = "application/json;charset=UTF-8";
        /// <summary>
        /// Milliseconds for HttpWebRequest.Timeout, which bounds synchronous steps such as
        /// GetRequestStream; the asynchronous response wait is bounded instead by HttpHelper's
        /// registry-driven watchdog.
        /// </summary>
        public const int HTTP_TIMEOUT = 30000; //30秒

        // http
        public const string HTTPS = "https";

        // cookie
        public const string HTTP_COOKIE = "Cookie";

        // change url 
        public const string ENTRY_URL = "api/entry";
        /// <summary>
        /// Each {0} takes one format argument; the two history templates end in '?' so that key={0}
        /// query pieces such as TRAYID or MAXCOUNT can follow.
        /// </summary>
        public const string PUTLOG_URL = "api/{0}/documentLocation";
        public const string GetLOG_TRAYID_URL = "api/{0}/historyForTray?";
        public const string GetLOG_DOCID_URL = "api/{0}/historyForDocument?";
        public const string TRAYID = "trayId={0}";
        public const string USERTYPE = "userType={0}";
        public const string SEARCHTYPE = "searchType={0}";
        public const string DATEFROM = "dateFrom={0}";
        public const string DATETO = "dateTo={0}";
        public const string STARTINDEX = "start={0}";
        public const string MAXCOUNT = "max={0}";
        public const string DOCUMENTID = "documentId={0}";

        public const string GetINSTANCE_URL = "api/applyInstance";
        public const string PRE_INSTANCE_KEY = "95ECDA78-22AF-4F22-A919-15584D69A2FD";


        public const string HTTP_NONCE = "Nonce";
        public const string HTTP_SIGNATURE = "Signature";
        public const string HTTP_BODY = "Body";

        public const string PARAM_TrayId = "trayId";
        public const string PARAM_UserType = "userType";
        public const string PARAM_SearchType = "searchType";
        public const string PARAM_DateFrom = "dateFrom";
        public const string PARAM_DateTo = "dateTo";
        public const string PARAM_Start = "start";
        public const string PARAM_Max = "max";
        public const string PARAM_DocumentId = "documentId";

        // http header key
        public const string HTTP_HEADER_UserAgent = "User-Agent";
        public const string HTTP_HEADER_InstanceId = "InstanceId";
        /// <summary>
        /// Lower-case keys that GetOrderedStringInRequest looks up in its signing dictionary:
        /// authorization holds the bare token and url the full request URL, so neither is used here
        /// as a literal HTTP header name.
        /// </summary>
        public const string HTTP_HEADER_Authorization = "authorization";
        public const string HTTP_URL = "url";
        public const string HTTP_HEADER_METHOD = "HttpMethed";


        // security
        public const string SECURITY_INSTANCE_KEY_PATH =
            "Software\\DRAVONOR\\DocuWorks\\DocuWorks Service Client\\Instance";

        /// <summary>
        /// ROOTPATH joined with KEY_DIR equals SECURITY_INSTANCE_KEY_PATH; CleanInstanceInfo first
        /// creates KEY_DIR under ROOTPATH in HKEY_CURRENT_USER, because the write helper only opens
        /// existing keys.
        /// </summary>
        public const string SECURITY_INSTANCE_KEY_ROOTPATH =
            "Software\\DRAVONOR\\DocuWorks\\DocuWorks Service Client";
        public const string SECURITY_INSTANCE_KEY_DIR =
            "Instance";
        /// <summary>
        /// Stored as text and read back with DateTime.Parse by CheckAfterFourHourAM, which treats
        /// an empty value as never stored.
        /// </summary>
        public const string SECURITY_INSTANCE_CURRENTTIME = "CurrentTime";

        // security
        public const string SECURITY_INSTANCE_ID = "Instance_id";
        public const string SECURITY_INSTANCE_KEY = "Instance_key";

        // http error code define
        public const int ERROR_TIMEOUT = unchecked((int)0x80040002);                // 0x80040002
        public const int ERROR_URL_INVALID = unchecked((int)0x80040003);            // 0x80040003
        public const int ERROR_TENANT_NOT_FOUND = unchecked((int)0x80040004);       // 0x80040004
        public const int ERROR_OTHER = unchecked((int)0x800403FF);                      // 0x800403FF
        
        public const long ERROR_FROM_AUTHMGR_AUTH = 0x8007C000;
        public const long ERROR_FROM_AUTHMGR_COMMUNICATE = 0x8007D000;


        // proxy
        public const string PROXY_KEY = "Software\\DRAVONOR\\DocuWorks\\Settings\\Proxy";
        public const string PROXY_USEFLAG = "UseFlag";
        public const string PROXY_ADDRESS_NAME = "Address";
        public const string PROXY_PORT_NAME = "Port";
        public const string PROXY_USER_NAME = "User";
        public const string PROXY_PASSWORD_NAME = "Password";

        // host
        public const string HOST_URL =
            "SOFTWARE\\DRAVONOR\\DocuWorks\\DocuWorks Service Client";
        public const string SERVER_NAME = "Server";
        public const string URL_FORMAT =
            "(http|https)://(?<domain>[^(:|/]*)";

        // DWTO
        public const string DWTO_KEY = "SOFTWARE\\DRAVONOR\\DWTO";
        public const string DWTO_INSTALL_PATH = "InstallPath";

        // UserType
        public const int USERTYPE_SELF = 1;
        public const int USERTYPE_ALL = 2;

        // SearchType
        public const int SEARCHTYPE_CURRENT = 1;
        public const int SEARCHTYPE_LAST = 2;

        /// FentaDex
        public const int ERROR_CL_FENTADEX_DISCONNECT = -16;
        public const int ERROR_CL_FENTADEX_INTERNAL = -17;

        public const int ERROR_AP_NOTEXIST_INSTANCEKEY = -40204;
        public const int ERROR_AP_INSTANCEID_ISNULL = -40203;

        public const long OFFSET_WEBEXCEPTION_ERRORCODE = 0x80190000;
        public const long OFFSET_COM_ERRORCODE = 0x80040000;
    }

    /// <summary>
    /// Public fields only, with no behaviour; a name-based JSON serializer such as Newtonsoft.Json
    /// would match these members by their exact names, so renaming one changes that mapping.
    /// </summary>
    public class TenantListObject
    {
        public int total;
        public TeantItemObject[] tenants;
    }


    public class TeantItemObject
    {
        public int id;
        public string name;
    }

    #region Log
    //Register
    public class RegisterDataObject
    {
        public string documentId;
        public string generationId;
        public string parentId;
        public string documentName;
        public int documentPages;
        public string operationDate;
        public int operationType;
        public TrayInfoObject Tray;
        public string documentStatus;
        public int OperationClient;
    }

    public class TrayInfoObject
    {
        public string id;
        public string name;
        public string uri;
        public string pluginId;
    }

    //SearchTray
    public class SearchTrayResultObject
    {
        public int total;
        public bool limited;
        public SearchTrayResultItemObject[] items;
    }

    public class SearchTrayResultItemObject
    {
        public string documentId;
        public string generationId;
        public string documentName;
        public string lastDate;
        public string lastUserName;
        public int lastLocationType;
        public string lastLocationName;
        public string operationDate;
        public string operationUserName;
    }

    //SearchDocument
    public class SearchDocumentResultObject
    {
        public int total;
        public SearchDocumentResultItemObject[] items;
    }

    public class SearchDocumentResultItemObject
    {
        public string generationId;
        public string parentId;
        public string documentName;
        public string trayName;
        public string operationDate;
        public string operationUserName;
        public int operationType;
    }
    #endregion

    public class ErrorObject
    {
        public int code;
        public string message;
        public ErrorDataObject[] data; 
    }

    public class ErrorDataObject
    {
        public string key;
        public string value;
    }

    public class InstanceObject
    {
        public string instance_id;
        public string instance_key;
    }


}
