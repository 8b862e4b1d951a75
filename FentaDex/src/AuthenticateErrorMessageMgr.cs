/*
 * Turns an authentication result code into a warning message box. ConvertErrorCode maps a raw HTTP
 * status into the range that the message switch matches. ShowErrorMessage reads the code held in
 * ErrorCode, picks a resource text for it in HttpErrorMessage and shows it over the owner window.
 * Zero and the cancel code produce no box.
 */
using System.Windows.Forms;
using FentaDex.Properties;

namespace FentaDex
{
    internal class AuthenticateErrorMessageMgr
    {
        /// <summary>
        /// Formats codes as eight upper-case hex digits, so 0x8007D194 appears as 8007D194 in the
        /// message text.
        /// </summary>
        private const string CODE_FORMAT = "X8";
        /// <summary>
        /// Created in the constructor so ShowErrorMessage can read ErrorCode.ErrorCode at once; its
        /// code starts at 0, which shows nothing.
        /// </summary>
        private AuthenticateErrorCode _errorCode;
        /// <summary>
        /// Owner window for every message box this class shows.
        /// </summary>
        private IWin32Window _owner;

        /// <summary>
        /// エラーコードプロパティ
        /// </summary>
        public AuthenticateErrorCode ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public AuthenticateErrorMessageMgr(IWin32Window owner)
        {
            this._owner = owner;
            _errorCode = new AuthenticateErrorCode();
        }

        /// <summary>
        /// 各種エラーメッセージ表示
        /// </summary>
        public void ShowErrorMessage()
        {
            if (ErrorCode.ErrorCode != AuthenticateErrorCode.AUTHENTICATE_ERROR_NOERROR)
            {
                // A sign-in the user cancelled is left without a message; every other non-zero
                // code, the sign-in errors included, goes to the message path below.
                if (ErrorCode.ErrorCode != AuthenticateErrorCode.AUTHENTICATION_CANCEL)
                {
                    //Post時のエラーブロック
                    HttpErrorMessage(ErrorCode.ErrorCode);
                }
            }
        }

        /// <summary>
        /// HTTPエラーメッセージ
        /// </summary>
        /// <param name="code"></param>
        private void HttpErrorMessage(long code)
        {
            string messageString = string.Empty;

            // Keeps only the low 32 bits, so a sign-extended negative value such as
            // 0xFFFFFFFF8007D194 becomes 0x8007D194 and can match the case constants, which are
            // all positive longs.
            code &= AuthenticateErrorCode.MASK_32BIT;
            switch (code)
            {
                // Each case value is 0x8007D000 plus the status: for 400, 0x8007D000 + 0x190 =
                // 0x8007D190. Statuses between 400 and 510 that have no constant here, such as
                // 419, reach the default branch.
                case AuthenticateErrorCode.PROTOCOL_ERROR_400:
                case AuthenticateErrorCode.PROTOCOL_ERROR_401:
                case AuthenticateErrorCode.PROTOCOL_ERROR_402:
                case AuthenticateErrorCode.PROTOCOL_ERROR_403:
                case AuthenticateErrorCode.PROTOCOL_ERROR_404:
                case AuthenticateErrorCode.PROTOCOL_ERROR_405:
                case AuthenticateErrorCode.PROTOCOL_ERROR_406:
                case AuthenticateErrorCode.PROTOCOL_ERROR_407:
                case AuthenticateErrorCode.PROTOCOL_ERROR_408:
                case AuthenticateErrorCode.PROTOCOL_ERROR_409:
                case AuthenticateErrorCode.PROTOCOL_ERROR_410:
                case AuthenticateErrorCode.PROTOCOL_ERROR_411:
                case AuthenticateErrorCode.PROTOCOL_ERROR_412:
                case AuthenticateErrorCode.PROTOCOL_ERROR_413:
                case AuthenticateErrorCode.PROTOCOL_ERROR_414:
                case AuthenticateErrorCode.PROTOCOL_ERROR_415:
                case AuthenticateErrorCode.PROTOCOL_ERROR_416:
                case AuthenticateErrorCode.PROTOCOL_ERROR_417:
                case AuthenticateErrorCode.PROTOCOL_ERROR_418:
                case AuthenticateErrorCode.PROTOCOL_ERROR_422:
                case AuthenticateErrorCode.PROTOCOL_ERROR_423:
                case AuthenticateErrorCode.PROTOCOL_ERROR_424:
                case AuthenticateErrorCode.PROTOCOL_ERROR_426://HTTPステータスコード400ｎ番台のエラー
                    // The code in hex is the only format argument; where it appears in the text
                    // depends on the resource string.
                    messageString = string.Format(Resources.AUTHENTICATE_HTTP_ERROR_4XX, code.ToString(CODE_FORMAT));
                    break;

                case AuthenticateErrorCode.PROTOCOL_ERROR_500:
                case AuthenticateErrorCode.PROTOCOL_ERROR_501:
                case AuthenticateErrorCode.PROTOCOL_ERROR_502:
                case AuthenticateErrorCode.PROTOCOL_ERROR_503:
                case AuthenticateErrorCode.PROTOCOL_ERROR_504:
                case AuthenticateErrorCode.PROTOCOL_ERROR_505:
                case AuthenticateErrorCode.PROTOCOL_ERROR_506:
                case AuthenticateErrorCode.PROTOCOL_ERROR_507:
                case AuthenticateErrorCode.PROTOCOL_ERROR_509:
                case AuthenticateErrorCode.PROTOCOL_ERROR_510://HTTPステータスコード500ｎ番台のエラー
                    messageString = string.Format(Resources.AUTHENTICATE_HTTP_ERROR_5XX, code.ToString(CODE_FORMAT));
                    break;

                case AuthenticateErrorCode.ERROR_TIMEOUT://HTTPエラー　ClientがHTTPリクエストをサーバーに送信した際にタイムアウトになる場合
                    messageString = string.Format(Resources.AUTHENTICATE_HTTP_ERROR_TIMEOUT, code.ToString(CODE_FORMAT));
                    break;

                // This constant is compared as given, without the offset, so it matches only a
                // code that carries exactly that value.
                case AuthenticateErrorCode.INET_E_RESOURCE_NOT_FOUND://HTTPエラー　Clientがサーバーに接続できない場合
                case AuthenticateErrorCode.ERROR_NAME_RESOLUTION_FAILURE:
                case AuthenticateErrorCode.ERROR_CONNECT_FAILURE:
                case AuthenticateErrorCode.ERROR_PROXY_NAME_RESOLUTION_FAILURE:
                    messageString = string.Format(Resources.SERVER_DISCONNECT_ERROR, code.ToString(CODE_FORMAT));
                    break;

                // Also reached by the sign-in failure and unexpected-error codes, and by any raw
                // status that ConvertErrorCode has not lifted, such as a bare 404.
                default://その他エラー
                    messageString = string.Format(Resources.OTHER_ERROR, code.ToString(CODE_FORMAT));
                    break;
            }

            //メッセージを表示
            if (!string.IsNullOrEmpty(messageString))
            {
                // Modal: the calling thread waits here until the user presses OK.
                MessageBox.Show(_owner, messageString, Resources.MODULE_NAME, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// HTTPステータスコード確認処理
        /// ※Clientで独自定義しているエラーコードを確認する　
        /// </summary>
        /// <param name="code">HTTPステータスコード</param>
        /// <returns>HTTPステータスコード400～500番台：true、その他false</returns>
        private bool ConfirmHttpStatusCode(long code)
        {
            // The range 400–510 is inclusive and also takes the values 427–499 between the two
            // status groups. For example, 450 becomes 0x8007D1C2 and falls to the default message.
            if (code >= AuthenticateErrorCode.HTTP4XX_MIN && code <= AuthenticateErrorCode.HTTP5XX_MAX)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// HTTPErrorChangeの実行
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public long ConvertErrorCode(long code)
        {
            // A 200 reply is mapped to UNEXPECTED_ERROR (0x8007C000 + 0xFFF = 0x8007CFFF), which
            // ShowErrorMessage shows as the other-error text.
            if (code == 200)
            {
                return AuthenticateErrorCode.UNEXPECTED_ERROR;
            }
            else
            {
                if (ConfirmHttpStatusCode(code))
                {
                    // Example: 503 + 0x8007D000 = 0x8007D1F7, which is PROTOCOL_ERROR_503.
                    return code + AuthenticateErrorCode.OFFSET_AUTHENTICATE_HTTP_ERROR;
                }
            }
            // Anything else is returned unchanged, including 0 and codes already in the offset
            // range.
            return code;
        }
    }
}
