/*
 * Declares a COM-visible entry contract with fixed DispIds: 1 fills an out array of TenantItem and
 * 2 is a parameterless Cancel; late-bound callers depend on these IDs and the interface GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace DWLocationInfoServiceLib
{
    [ComVisible(true)]
    [Guid("364E4B08-CDA0-4e71-93C0-34BC983C17D1")]
    public interface ILocationInfoEntryService
    {
        /// <summary>
        /// テナント情報取得
        /// </summary>
        /// <param name="tenantItems">テナント情報</param>
        [DispId(1)]
        void GetTenantList(out DataStruct.TenantItem[] tenantItems);

        /// <summary>
        /// 本公開後の不要なメソッド
        /// </summary>
        [DispId(2)]
        void Cancel();
    }
}
