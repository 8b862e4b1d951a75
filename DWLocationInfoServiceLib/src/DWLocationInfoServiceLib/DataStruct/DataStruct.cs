using System.Runtime.InteropServices;

namespace DWLocationInfoServiceLib.DataStruct
{
    /// <summary>
    /// ユーザー操作を行っているControllerのタイプ
    /// </summary>
    public enum ControllerType : int
    {
        /// <summary>
        /// The values are written out so that each name keeps its number even if members are
        /// reordered or added. Any code that stores, sends or compares these numbers depends on the
        /// values staying fixed, so a new member should take an unused number rather than shift the
        /// existing ones. ENTRY is 0, which is also the value of default(ControllerType), so an
        /// unset field reads as ENTRY.
        /// </summary>
        ENTRY = 0,
        /// <summary>
        /// Registering a location. RegisterData is the record shaped for this operation.
        /// </summary>
        LOG_REGISTER = 1,
        /// <summary>
        /// Tray history lookup. SearchTrayConditionInfo supplies the tray, the date range and the
        /// paging window (startIndex, maxCount), and results come back as SearchTrayResultItem.
        /// TenantItem is also described as tenant data for tray history.
        /// </summary>
        LOG_HISTORY_TRAY = 2,
        /// <summary>
        /// Document history lookup. SearchDocumentResultItem is the record for each entry in a
        /// document's history.
        /// </summary>
        LOG_HISTORY_DOC = 3,
        /// <summary>
        /// This is the highest value in use. Code that range-checks an incoming int against this
        /// enum must be widened if a member is added after it.
        /// </summary>
        INSTANCE_APPLY = 4,
    }

    /// <summary>
    /// 文書履歴
    /// </summary>
    [ComVisible(true)]
    public struct SearchDocumentResultItem
    {
        /// <summary>
        /// 世代ID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string generationID;
        /// <summary>
        /// 親ID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string parentID;
        /// <summary>
        /// 文書名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentName;
        /// <summary>
        /// トレイ名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string trayName;
        /// <summary>
        /// 日時
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string operationDate;
        /// <summary>
        /// 操作ユーザー名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string operationUserName;
        /// <summary>
        /// 操作タイプ
        /// </summary>
        public int operationType;
    }

    /// <summary>
    /// トレイ履歴用テナント情報
    /// </summary>
    [ComVisible(true)]
    public struct TenantItem
    {
        /// <summary>
        /// テナントID
        /// </summary>
        public int tenantID;
        /// <summary>
        /// テナント名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string tenantName;
    }

    /// <summary>
    /// 検索結果アイテム
    /// </summary>
    [ComVisible(true)]
    public struct SearchTrayResultItem
    {
        /// <summary>
        /// 文書ID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentID;
        /// <summary>
        /// 世代ID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string generationID;
        /// <summary>
        /// 文書名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentName;
        /// <summary>
        /// 最終操作日
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string lastDate;
        /// <summary>
        /// 最終操作ユーザー
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string lastUserName;
        /// <summary>
        /// 最終位置タイプ
        /// </summary>
        public int lastLocationType;
        /// <summary>
        /// 最終位置名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string lastLocationName;
        /// <summary>
        /// 操作日
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string operationDate;
        /// <summary>
        /// 操作ユーザー
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string operationUserName;

    }

    /// <summary>
    /// 文書一覧取得用の条件
    /// </summary>
    [ComVisible(true)]
    public struct SearchTrayConditionInfo
    {
        /// <summary>
        /// トレイID
        /// </summary>
		[MarshalAs(UnmanagedType.BStr)]
        public string trayID;
        /// <summary>
        /// ユーザータイプ（DW_USER_TYPE）
        /// </summary>
        public int userType;
        /// <summary>
        /// 検索対象日付種類（DW_DATE_TYPE）
        /// </summary>
        public int searchType;
        /// <summary>
        /// 検索開始日
        /// </summary>
		[MarshalAs(UnmanagedType.BStr)]
        public string dateFrom;
        /// <summary>
        /// 検索終了
        /// </summary>
		[MarshalAs(UnmanagedType.BStr)]
        public string dateTo;
        /// <summary>
        /// 対象検索開始Index
        /// </summary>
        public int startIndex;
        /// <summary>
        /// 検索件数
        /// </summary>
        public int maxCount;
    }

    /// <summary>
    /// 位置登録用のデータ
    /// </summary>
    [ComVisible(true)]
    public struct RegisterData
    {
        /// <summary>
        /// 文書ID（Indexの場合は空白）
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentID;
        /// <summary>
        /// 世代ID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string generationID;
        /// <summary>
        /// 親フォルダID(なければ空白)
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string parentID;
        /// <summary>
        /// 文書名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentName;
        /// <summary>
        /// ページ数
        /// </summary>
        public int pageCount;
        /// <summary>
        /// 操作日
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string operationDate;
        /// <summary>
        /// 操作種別
        /// </summary>
        public int operationType;
        /// <summary>
        /// 登録位置のトレイID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string trayID;
        /// <summary>
        /// 位置名
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string trayName;
        /// <summary>
        /// トレイURI
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string trayUri;
        /// <summary>
        /// プラグインID
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string pluginID;
        /// <summary>
        /// 文書状態
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string documentStatus;
        /// <summary>
        /// 操作者のクライアントID
        /// </summary>
        public int operationClientID;
    }
}
