namespace FentaDex
{
    /// <summary>
    /// トークン取得結果とIPCに渡すエラーコードの定義
    /// </summary>
    internal class ErrorJudge
    {
        /// <summary>
        /// TokenMgr.GetValidTokenの戻り値
        /// </summary>
        public enum GETTOKEN_ERROR_CODE
        {
            /// <summary>
            /// 有効なトークンが存在
            /// </summary>
            LOCAL_TOKEN_OK = TokenMgr.EXIST_VALID_TOKEN,
            /// <summary>
            /// トークンを新たに取得
            /// </summary>
            LOCAL_TOKEN_CHANGED = TokenMgr.AQUIRED_TOKEN,
        }

        /// <summary>
        /// IPCクライアントに渡すエラーコード
        /// </summary>
        public enum ERROR_CODE : long
        {
            /// <summary>
            /// エラーなし
            /// </summary>
            NORMAL = 0,
        }
    }
}
