/*
 * Declares a COM-visible log contract: DispId 1 registers one RegisterData record for a tenant, 2
 * and 3 search by tray condition or by document ID, and 4 cancels a search. Results travel only
 * through out parameters, and clients bound through the interface GUID or DispIds rely on those
 * staying fixed.
 */
using System;
using System.Runtime.InteropServices;
using DWLocationInfoServiceLib.DataStruct;

namespace DWLocationInfoServiceLib
{
    [ComVisible(true)]
    [Guid("42D05B0D-7831-4b80-AED6-3CC339934014")]
    public interface ILocationInfoLogService
    {
        /// <summary>
        /// 位置情報登録
        /// </summary>
        /// <param name="tenantID">テナントID</param>
        /// <param name="registerData">登録する位置情報</param>
        [DispId(1)]
        void RegisterLocationInfoData(string tenantID, RegisterData registerData);

        /// <summary>
        /// トレイID指定位置情報取得
        /// </summary>
        /// <param name="tenantID">テナントID</param>
        /// <param name="searchCondition">検索条件</param>
        /// <param name="totalCount">位置情報総数</param>
        /// <param name="isLimited">位置情報検索結果</param>
        /// <param name="searchResult">位置情報データ</param>
        [DispId(2)]
        void SearchLocationInfoDataForTray(string tenantID,
            SearchTrayConditionInfo searchCondition,
            out int totalCount, out bool isLimited,
            out SearchTrayResultItem[] searchResult);

        /// <summary>
        /// ドキュメントID指定位置情報取得
        /// </summary>
        /// <param name="tenantID">テナントID</param>
        /// <param name="documentID">ドキュメントID</param>
        /// <param name="searchResult">位置情報データ</param>
        [DispId(3)]
        void SearchLocationInfoDataForDocument(string tenantID,
            string documentID,
            out SearchDocumentResultItem[] searchResult);

        /// <summary>
        /// 本公開後の不要なメソッド
        /// </summary>
        [DispId(4)]
        void CancelSearch();
    }

    /// <summary>
    /// Carries, as one value type, the three values that SearchLocationInfoDataForTray returns as
    /// separate out parameters: total count, limited flag and result items.
    /// </summary>
    public struct TrayResult
    {
        public int totalCount;
        public bool isLimited;
        public SearchTrayResultItem[] searchResult;
    }
}
