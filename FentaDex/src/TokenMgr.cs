/*
 * Keeps the access, ID and refresh tokens for the current Windows user and persists the refresh
 * token, encrypted, in an INI-style file under roaming application data. Both constructors load
 * the stored refresh token and decrypt it using the user's SID string as the password.
 * GetValidToken is the main entry point. DetermineValidToken classifies the current state, and
 * unless both tokens are usable, GetValidToken clears the access and ID tokens, deletes the file
 * when the refresh token is unusable, and authenticates through AuthenticationSSO, silently first
 * and then with UI if allowed. On success, it writes the new refresh token and its UTC save time
 * back to the file. A stored refresh token expires one day after it was saved.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace FentaDex
{
    internal class TokenMgr
    {
        /// <summary>
        /// LOCAL_REFRESHTOKEN_FILE_DIR is a compile-time constant, so its use in this static
        /// initializer does not depend on declaration order.
        /// </summary>
        private static string _localTokenDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                               LOCAL_REFRESHTOKEN_FILE_DIR);
        private static string _localTokenPath = Path.Combine(_localTokenDir, "refresh.tkn");

        private AuthenticateErrorMessageMgr _errorJudge;

        /// <summary>
        /// 認証エラー
        /// </summary>
        public AuthenticateErrorMessageMgr ErrorJudge
        {
            get { return _errorJudge; }
            set { _errorJudge = value; }
        }

        /// <summary>
        /// アクセストークン
        /// </summary>
        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        /// <summary>
        /// IDトークン
        /// </summary>
        public string IDToken
        {
            get { return _idToken; }
            set { _idToken = value; }
        }

        /// <summary>
        /// リフレッシュトークン
        /// </summary>
        public string RefreshToken
        {
            get { return _refreshToken; }
            set { _refreshToken = value; }
        }

        /// <summary>
        /// 有効なトークンが存在
        /// </summary>
        public const int EXIST_VALID_TOKEN = 0x00000000;

        /// <summary>
        /// リフレッシュトークンのみ有効
        /// </summary>
        public const int VALID_REFRESH_TOKEN = 0x00000001;

        /// <summary>
        /// トークン全て不正
        /// </summary>
        public const int INVALID_TOKEN = 0x00000002;

        /// <summary>
        /// トークン正当取得
        /// </summary>
        public const int AQUIRED_TOKEN = 0x00000003;

        /// <summary>
        /// リフレッシュトークンの有効期限(日数)
        /// </summary>
        private const int REFRESH_TOKEN_LIFE_SPAN = 1;

        /// <summary>
        /// リフレッシュトークンの保存先フォルダ
        /// </summary>
        private const string LOCAL_REFRESHTOKEN_FILE_DIR = @"DRAVONOR\DocuWorks\DocuWorks Service Client\FentaDex\Token";

        /// <summary>
        /// 認証エラーなし
        /// </summary>
        private const long AUTH_SUCCESS = 0x00000000;

        /// <summary>
        /// トークン不正の認証エラー
        /// </summary>
        private const long ERROR_AUTH_REQUEST_INVALID_TOKEN = 0x8007C001;

        /// <summary>
        /// 親画面
        /// </summary>
        private IWin32Window _owner;

        /// <summary>
        /// アクセストークン
        /// </summary>
        private string _accessToken = string.Empty;

        /// <summary>
        /// IDトークン
        /// </summary>
        private string _idToken = string.Empty;

        /// <summary>
        /// リフレッシュトークン
        /// </summary>
        private string _refreshToken = string.Empty;

        /// <summary>
        /// ファイルを暗号化するためのパスワード
        /// </summary>
        private string _cryptoPass = string.Empty;

        public TokenMgr(IWin32Window owner)
        {
            _owner = owner;

            this._errorJudge = new AuthenticateErrorMessageMgr(this._owner);

            var winIdentity = WindowsIdentity.GetCurrent();
            // The SID string differs per Windows account, so the encryption password, and with it
            // the stored file, is tied to the account that wrote it.
            this._cryptoPass = winIdentity.User.ToString(); //暗号化パスワードはユーザIDを元に生成

            // refresh.tknから復号化したリフレッシュトークンを読み込む。
            string temp = IniFileHandler.ReadIniString("RefreshToken", "TokenValue", string.Empty, TokenMgr._localTokenPath);
            // The refresh token is read from the file only here. Later, the field changes only
            // through authentication or DestroyToken, and PreserveValidToken writes the field back
            // to the file.
            _refreshToken = Cryptography.DecryptString(temp, this._cryptoPass);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="accessToken">アクセストークン</param>
        /// <param name="idToken">IDトークン</param>
        public TokenMgr(IWin32Window owner, string accessToken, string idToken)
        {
            _owner = owner;

            this._errorJudge = new AuthenticateErrorMessageMgr(this._owner);

            var winIdentity = WindowsIdentity.GetCurrent();
            this._cryptoPass = winIdentity.User.ToString(); //暗号化パスワードはユーザIDを元に生成

            // refresh.tknから復号化したリフレッシュトークンを読み込む。
            string temp = IniFileHandler.ReadIniString("RefreshToken", "TokenValue", string.Empty, TokenMgr._localTokenPath);
            _refreshToken = Cryptography.DecryptString(temp, this._cryptoPass);

            // Only this overload sets the access and ID tokens. With the other one they stay
            // empty, so DetermineValidToken never returns EXIST_VALID_TOKEN until authentication
            // fills them.
            _accessToken = accessToken;
            _idToken = idToken;
        }

        /// <summary>
        /// トークン取得
        /// </summary>
        /// <param name="modeBackground">UI描画の可否</param>
        /// <param name="validAccessToken">アクセストークンの有効性</param>
        /// <returns>取得したトークンの情報</returns>
        public int GetValidToken(bool modeBackground, bool validAccessToken)
        {
            // EXIST_VALID_TOKEN is returned as is. Otherwise the result is AQUIRED_TOKEN on
            // successful authentication, or the original classification if authentication fails;
            // for example, an expired refresh token and a failed login return INVALID_TOKEN.
            int retVal = this.DetermineValidToken(validAccessToken);

            if (retVal != EXIST_VALID_TOKEN)
            {
                //アクセストークンとIDトークンの再取得のために初期化する
                this._accessToken = string.Empty;
                this._idToken = string.Empty;

                //リフレッシュトークンも無効な場合はファイルからリフレッシュトークンを削除する。
                if (retVal == INVALID_TOKEN)
                {
                    // DestroyToken clears the in-memory refresh token as well, but only when the
                    // file exists.
                    this.DestroyToken();
                }

                //認証SSOを実行する。
                if (this.GetValidTokenWithAuthenticate(modeBackground))
                {
                    Logger.WriteTraceLog("An accesstoken and a refreshtoken were existence");
                    retVal = AQUIRED_TOKEN;
                }
                else
                {
                    Logger.WriteTraceLog("An accesstoken and a refreshtoken couldn't be gotten");
                    //UIの描画できない場合はメッセージ表示もなし
                    if (!modeBackground)
                    {
                        // The message uses the error code that GetValidTokenWithAuthenticate
                        // copied, which it copies only when modeBackground is false.
                        this._errorJudge.ShowErrorMessage();
                    }
                }

                // The file is written only after successful authentication. PreserveValidToken
                // writes nothing if the newly obtained refresh token is empty.
                if (retVal == AQUIRED_TOKEN)
                {
                    //リフレッシュトークンが正しく取得できたならファイルに保存する。
                    this.PreserveValidToken();
                }
            }
            return retVal;
        }

        /// <summary>
        /// トークンの正当性判定
        /// </summary>
        /// <param name="validAccessToken">アクセストークンの正当性</param>
        /// <returns>トークンの判定</returns>
        private int DetermineValidToken(bool validAccessToken)
        {
            //リフレッシュトークンが無効
            if (!this.ExistValidRefreshToken())
            {
                // The refresh token is unusable when the file is missing, the token or save date
                // is empty, the date cannot be parsed, or more than one day has passed since it
                // was saved.
                return INVALID_TOKEN;
            }
            else
            {
                //アクセストークンまたはIDトークンがないまたは無効
                if (string.IsNullOrEmpty(this._accessToken) || string.IsNullOrEmpty(this._idToken) || !validAccessToken)
                {
                    Logger.WriteTraceLog("A refresh token was valid");
                    return VALID_REFRESH_TOKEN;
                }
                Logger.WriteTraceLog("An access token and a refresh token were valid");
                return EXIST_VALID_TOKEN;
            }
        }

        /// <summary>
        /// 認証認可アクセスを実行(ローカルにトークンがある場合はローカルのトークンを使用する)
        /// </summary>
        /// <param name="modeBackground">UI描画の可否</param>
        /// <returns>認証/認可の可否</returns>
        private bool GetValidTokenWithAuthenticate(bool modeBackground)
        {
            bool callSsoResult = false;

            // The current tokens are handed to the SSO object, and they may already have been
            // cleared by GetValidToken or DestroyToken.
            AuthenticationSSO tokenInfo = new AuthenticationSSO(this.RefreshToken, this.AccessToken, this.IDToken);

            //トークンの認証認可 ローカルにトークンがあればローカルのトークンを使用
            if (tokenInfo.AuthenticateSSOServer())
            {
                Logger.WriteTraceLog("The authentication was succeeded");
                
                //トークンを取得
                callSsoResult = true;
            }
            //認証エラーなし、またはトークン不正エラー時
            else if (tokenInfo.ErrorCode.ErrorCode == AUTH_SUCCESS ||
                    tokenInfo.ErrorCode.ErrorCode == ERROR_AUTH_REQUEST_INVALID_TOKEN)
            {
                // The stored refresh token is deleted before the UI step, even in background mode,
                // where no UI is opened.
                Logger.WriteTraceLog("The authentication with UI");

                //ローカルのリフレッシュトークンを削除
                this.DestroyToken();

                //UI描画許可時は認証画面を開く
                if (!modeBackground && tokenInfo.AuthenticateSSOWithUI())
                {
                    Logger.WriteTraceLog("The authentication with UI was succeeded");
                    
                    //有効なトークンを取得できた場合
                    callSsoResult = true;
                }
            }

            //ログイン成功 or トークンリフレッシュ成功
            if (callSsoResult)
            {
                //取得したトークンを保持する
                this.RefreshToken = tokenInfo.RefreshToken;
                // The tokens are replaced only on success; on failure the previous values remain.
                this.AccessToken = tokenInfo.AccessToken;
                this.IDToken = tokenInfo.IDToken;
                Logger.WriteTraceLog("A refresh token and an access token was aquired");
            }

            //UI描画許可の場合のみ認証エラーを取得する
            if (!modeBackground)
            {
                //認証エラーエラーコードを取得
                this._errorJudge.ErrorCode.ErrorCode = tokenInfo.ErrorCode.ErrorCode;
            }

            return callSsoResult;
        }

        /// <summary>
        /// リフレッシュトークンをローカルファイルに保存する。
        /// </summary>
        private bool PreserveValidToken()
        {
            // With no refresh token, nothing is written and the existing file is left unchanged.
            if (string.IsNullOrEmpty(this._refreshToken))
            {
                return false;
            }

            //ローカルに未保存の場合
            if (!Directory.Exists(_localTokenDir))
            {
                Directory.CreateDirectory(_localTokenDir);
            }

            //ローカルに暗号化して保存する
            string temp = Cryptography.EncryptString(this._refreshToken, this._cryptoPass);
            // The token and its save date share the "RefreshToken" section of one file, so
            // deleting the file removes both.
            IniFileHandler.WriteIniString("RefreshToken", "TokenValue", temp, TokenMgr._localTokenPath);

            DateTime saveDate = DateTime.Now;
            //保存日はUTC
            saveDate = saveDate.ToUniversalTime();

            // ToBinary keeps the UTC Kind, and the encrypted number is later restored with
            // long.Parse and FromBinary in ExistValidRefreshToken.
            temp = Cryptography.EncryptString(saveDate.ToBinary().ToString(), this._cryptoPass);
            IniFileHandler.WriteIniString("RefreshToken", "SaveDate", temp, TokenMgr._localTokenPath);

            Logger.WriteTraceLog("A valid refresh token was preserved");

            return true;
        }

        /// <summary>
        /// アクセストークンとリフレッシュトークンを破棄する
        /// </summary>
        public void DestroyToken()
        {
            try
            {
                //アクセストークンとリフレッシュトークンの存在チェック
                if (File.Exists(TokenMgr._localTokenPath))
                {
                    // ファイルを削除
                    File.Delete(TokenMgr._localTokenPath);

                    // The tokens are cleared only when the file existed; if it was already absent,
                    // the in-memory tokens stay as they were.
                    this._accessToken = string.Empty;
                    this._idToken = string.Empty;
                    this._refreshToken = string.Empty;
                    Logger.WriteTraceLog("An access token and an refresh token was deleted");
                }
            }
            catch (Exception ex)
            {
                // A failed deletion is logged and leaves the file and the tokens unchanged.
                Logger.WriteErrorLog(ex, null, null);
            }
        }

        /// <summary>
        /// リフレッシュトークンの有効性チェック
        /// </summary>
        /// <returns>トークンの確認結果</returns>
        public bool ExistValidRefreshToken()
        {
            string getSaveDate = string.Empty;
            try
            {
                // ファイルが存在しない
                if (!File.Exists(TokenMgr._localTokenPath))
                {
                    return false;
                }
                // The refresh token comes from the field set at construction or by the last
                // successful authentication, while the save date is read fresh from the file.
                getSaveDate = Cryptography.DecryptString(IniFileHandler.ReadIniString("RefreshToken", "SaveDate", string.Empty, TokenMgr._localTokenPath), this._cryptoPass);

                // ローカルリフレッシュトークンの保存日が記載されているかチェック
                if (string.IsNullOrEmpty(this._refreshToken) || string.IsNullOrEmpty(getSaveDate))
                {
                    Logger.WriteTraceLog("An refresh token was nothing");
                    return false;
                }

                // A save date that is not a number makes long.Parse throw, and the catch below
                // returns false.
                DateTime time = System.DateTime.FromBinary(long.Parse(getSaveDate));
                //有効期限は保存日から1日後
                time = time.AddDays(REFRESH_TOKEN_LIFE_SPAN);

                //有効期限をチェック
                if (System.DateTime.Compare(System.DateTime.Now.ToUniversalTime(), time) > 0)
                {
                    Logger.WriteTraceLog("The term of refresh token's validity was over");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // false is logged as the return value, and the method reports the refresh token as
                // unusable.
                Logger.WriteErrorLog(ex, null, false);
                return false;
            }
            Logger.WriteTraceLog("The refresh token was enable");
            return true;
        }
    }
}
