namespace FentaDex
{
    /// <summary>
    /// Holds one error code and defines the code space: sign-in errors sit under 0x8007C000, web
    /// request errors under 0x8007D000, and the low 12 bits carry the detail.
    /// </summary>
    internal class AuthenticateErrorCode
    {
        /// <summary> エラーコードの上位20bitオフセット値定義 </summary>
        public const long OFFSET_AUTHENTICATE_ERROR = 0x8007C000;

        /// <summary> エラーコードの上位20bitオフセット値定義 </summary>
        public const long OFFSET_AUTHENTICATE_HTTP_ERROR = 0x8007D000;

        /// <summary>　32bitマスクデータ</summary>
        public const long MASK_UPPER_20BIT = 0xFFFFF000;

        /// <summary>　32bitマスクデータ</summary>
        public const long MASK_32BIT = 0xFFFFFFFF;

        #region AuthenticationError Code Definition
        /// <summary> 認証失敗エラーコード </summary>
        public const long AUTHENTICATION_ERROR = OFFSET_AUTHENTICATE_ERROR + 0x001;

        /// <summary> 認証キャンセルコード </summary>
        public const long AUTHENTICATION_CANCEL = OFFSET_AUTHENTICATE_ERROR + 0x002;

        /// <summary> その他エラーコード </summary>
        public const long UNEXPECTED_ERROR = OFFSET_AUTHENTICATE_ERROR + 0xFFF;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_NAME_RESOLUTION_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x001;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_CONNECT_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x002;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_RECEIVE_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x003;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_SEND_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x004;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_PIPELINE_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x005;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_REQUEST_CANCELED = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x006;

        /// <summary> Share Point HTTPエラー.ProtocolError </summary>
        public const long ERROR_PROTOCOL_ERROR = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x007;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_CONNECTION_CLOSED = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x008;
        
        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_TRUST_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x009;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_SECURE_CHANNEL_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00A;

        /// <summary> Share Point HTTPエラー.ProtocolError </summary>
        public const long ERROR_SERVER_PROTOCOL_VIOLATION = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00B;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_KEEP_ALIVE_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00C;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_PENDING = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00D;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_TIMEOUT = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00E;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_PROXY_NAME_RESOLUTION_FAILURE = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x00F;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_UNKNOWN_ERROR = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x010;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_MESSAGE_LENGTH_LIMIT_EXCEEDED = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x011;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_CACHE_ENTRY_NOT_FOUND = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x012;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_REQUEST_PROHIBITED_BY_CACHE_POLICY = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x013;

        /// <summary> Share Point HTTPエラー.RequestFailure </summary>
        public const long ERROR_REQUEST_PROHIBITED_BY_POLICY = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x014;

        /// <summary> Share Point HTTPエラー.Status Code 400 </summary>
        public const long PROTOCOL_ERROR_400 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x190;

        /// <summary> Share Point HTTPエラー.Status Code 401 </summary>
        public const long PROTOCOL_ERROR_401 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x191;

        /// <summary> Share Point HTTPエラー.Status Code 402 </summary>
        public const long PROTOCOL_ERROR_402 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x192;

        /// <summary> Share Point HTTPエラー.Status Code 403 </summary>
        public const long PROTOCOL_ERROR_403 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x193;

        /// <summary> Share Point HTTPエラー.Status Code 404 </summary>
        public const long PROTOCOL_ERROR_404 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x194;

        /// <summary> Share Point HTTPエラー.Status Code 405 </summary>
        public const long PROTOCOL_ERROR_405 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x195;

        /// <summary> Share Point HTTPエラー.Status Code 406 </summary>
        public const long PROTOCOL_ERROR_406 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x196;

        /// <summary> Share Point HTTPエラー.Status Code 407 </summary>
        public const long PROTOCOL_ERROR_407 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x197;

        /// <summary> Share Point HTTPエラー.Status Code 408 </summary>
        public const long PROTOCOL_ERROR_408 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x198;

        /// <summary> Share Point HTTPエラー.Status Code 409 </summary>
        public const long PROTOCOL_ERROR_409 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x199;

        /// <summary> Share Point HTTPエラー.Status Code 410 </summary>
        public const long PROTOCOL_ERROR_410 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19A;

        /// <summary> Share Point HTTPエラー.Status Code 411 </summary>
        public const long PROTOCOL_ERROR_411 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19B;

        /// <summary> Share Point HTTPエラー.Status Code 412 </summary>
        public const long PROTOCOL_ERROR_412 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19C;

        /// <summary> Share Point HTTPエラー.Status Code 413 </summary>
        public const long PROTOCOL_ERROR_413 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19D;

        /// <summary> Share Point HTTPエラー.Status Code 414 </summary>
        public const long PROTOCOL_ERROR_414 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19E;

        /// <summary> Share Point HTTPエラー.Status Code 415 </summary>
        public const long PROTOCOL_ERROR_415 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x19F;

        /// <summary> Share Point HTTPエラー.Status Code 416 </summary>
        public const long PROTOCOL_ERROR_416 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A0;

        /// <summary> Share Point HTTPエラー.Status Code 417 </summary>
        public const long PROTOCOL_ERROR_417 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A1;

        /// <summary> Share Point HTTPエラー.Status Code 418 </summary>
        public const long PROTOCOL_ERROR_418 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A2;

        /// <summary> Share Point HTTPエラー.Status Code 422 </summary>
        /// <remarks>422 Unprocessable Entity (RFC 4918)　WebDAV:処理不能なエンティティ</remarks>
        public const long PROTOCOL_ERROR_422 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A6;

        /// <summary> Share Point HTTPエラー.Status Code 423 </summary>
        /// <remarks>423 Locked (RFC 4918)　WebDAV:ロックされている</remarks>
        public const long PROTOCOL_ERROR_423 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A7;

        /// <summary> Share Point HTTPエラー.Status Code 424 </summary>
        /// <remarks>424 Failed Dependency (RFC 4918)　WebDAV:依存する操作に失敗した</remarks>
        public const long PROTOCOL_ERROR_424 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1A8;

        /// <summary> Share Point HTTPエラー.Status Code 426 </summary>
        /// <remarks>426 Upgrade Required (RFC 2817)　HTTP/1.1:上位プロトコルへの更新が必要</remarks>
        public const long PROTOCOL_ERROR_426 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1AA;

        /// <summary> Share Point HTTPエラー.Status Code 500 </summary>
        public const long PROTOCOL_ERROR_500 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F4;

        /// <summary> Share Point HTTPエラー.Status Code 501 </summary>
        public const long PROTOCOL_ERROR_501 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F5;

        /// <summary> Share Point HTTPエラー.Status Code 502 </summary>
        public const long PROTOCOL_ERROR_502 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F6;

        /// <summary> Share Point HTTPエラー.Status Code 503 </summary>
        public const long PROTOCOL_ERROR_503 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F7;

        /// <summary> Share Point HTTPエラー.Status Code 504 </summary>
        public const long PROTOCOL_ERROR_504 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F8;

        /// <summary> Share Point HTTPエラー.Status Code 505 </summary>
        public const long PROTOCOL_ERROR_505 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1F9;

        /// <summary> Share Point HTTPエラー.Status Code 506 </summary>
        public const long PROTOCOL_ERROR_506 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1FA;

        /// <summary> Share Point HTTPエラー.Status Code 507 </summary>
        /// <remarks>507 Insufficient Storage (RFC 4918)　WebDAV:容量が足りない</remarks>
        public const long PROTOCOL_ERROR_507 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1FB;

        /// <summary> Share Point HTTPエラー.Status Code 509 </summary>
        public const long PROTOCOL_ERROR_509 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1FD;

        /// <summary> Share Point HTTPエラー.Status Code 510 </summary>
        /// <remarks>510 Not Extended (RFC 2774)　HTTP Extension Framework</remarks>
        public const long PROTOCOL_ERROR_510 = OFFSET_AUTHENTICATE_HTTP_ERROR + 0x1FE;

        /// <summary> Share Point HTTPエラー.AuthenticateErrorCodeNoError </summary>
        public const long AUTHENTICATE_ERROR_NOERROR = 0;
        #endregion

        #region HTTPstatus Code Definition
        /// <summary> Share Point HTTPエラー.HTTPステータスエラー範囲 400:Bad Request(リクエストが正しくない)</summary>
        public const long HTTP4XX_MIN = 400;

        /// <summary> Share Point HTTPエラー.HTTPステータスエラー範囲 426:426 Upgrade Required (RFC 2817) HTTP/1.1:上位プロトコルへの更新が必要</summary>
        public const long HTTP4XX_MAX = 426;

        /// <summary> Share Point HTTPエラー.HTTPステータスエラー範囲 500:500 Internal Server Error (リクエスト時にサーバーで何かエラーが起こった)</summary>
        public const long HTTP5XX_MIN = 500;

        /// <summary> Share Point HTTPエラー.HTTPステータスエラー範囲 510:510 Not Extended (RFC 2774) HTTP Extension Framework</summary>
        public const long HTTP5XX_MAX = 510;

        /// <summary> Share Point HTTPエラー.HTTPエラータイムアウト 2148270085:サーバーに接続できない場合 </summary>
        public const long INET_E_RESOURCE_NOT_FOUND = 2148270085;
        #endregion

        /// <summary> エラーコード </summary>
        private long _errorCode;

        /// <summary>
        /// エラーコードプロパティ
        /// </summary>
        public long ErrorCode
        {
            // Zero means no error; any other value is read as a code built from one of the offsets
            // below.
            get { return _errorCode; }
            set { _errorCode = value; }
        }
    }
}
