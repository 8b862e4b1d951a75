/*
 * Reads string and 32-bit integer values from the 32-bit registry view of HKEY_CURRENT_USER or
 * HKEY_LOCAL_MACHINE through native calls. ReadRegKey opens the key with query rights, asks for
 * the value's type and size, reads the value into a buffer of the matching type, and closes the
 * handle. A missing key, an unsupported type or any failure yields null. The public wrappers cast
 * that object to string or int and report success as a bool.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace FentaDex
{
    static class RegistryGetSet
    {
        /// <summary>
        /// These are the predefined Win32 root key handles passed to RegOpenKeyExW.
        /// </summary>
        private static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        private const int KEY_QUERY_VALUE = 0x00000001;
        private const int KEY_SET_VALUE = 0x00000002;
        /// <summary>
        /// With this flag, a 64-bit process reads the same 32-bit view that a 32-bit process sees.
        /// </summary>
        private const int KEY_WOW64_32KEY = 0x00000200;//ビット数の異なるkeyを取得させない

        private const int ERROR_SUCCESS = 0x00000000;
        private const int REG_ERROR = -1;

        /// <summary>
        /// レジストリ情報を取得して値を返す共通処理
        /// </summary>
        /// <param name="handle">キー名</param>
        /// <param name="regKeyName">検索対象のキー名</param>
        /// <param name="regGetValueName">取得データ名</param>
        /// <returns>取得した情報（失敗時はnull）</returns>
        private static object ReadRegKey(UIntPtr handle, string regKeyName, string regGetValueName)
        {
            if (handle == UIntPtr.Zero)
            {
                return null;
            }

            object getValueData = null;
            UIntPtr openHandle = UIntPtr.Zero;

            try
            {
                // The key is opened with query rights only, which is enough to read values.
                if (NativeMethods.RegOpenKeyExW(handle, regKeyName, 0, KEY_QUERY_VALUE | KEY_WOW64_32KEY, ref openHandle) == ERROR_SUCCESS)
                {
                    //取得する値の型を格納する変数(キーの種類)
                    int valueType = 0;
                    //1行あたりのバイト数を格納する変数
                    int byteCount = 0;

                    //値の長さを取得
                    if (NativeMethods.RegQueryValueExW(openHandle, regGetValueName, IntPtr.Zero, ref valueType, null,
                                                       ref byteCount) == ERROR_SUCCESS)
                    {
                        // The first query passes no buffer, so it only fills valueType and
                        // byteCount. Only String and DWord types are handled; any other type, such
                        // as ExpandString or QWord, returns null.
                        if (valueType == (int)RegistryValueKind.String)
                        {
                            // byteCount is in bytes, but the StringBuilder capacity counts UTF-16
                            // characters, so the buffer has about twice the room the data needs.
                            StringBuilder sbGetValueData = new StringBuilder(byteCount);

                            if (NativeMethods.RegQueryValueExW(openHandle, regGetValueName, IntPtr.Zero, ref valueType, sbGetValueData,
                                                               ref byteCount) == ERROR_SUCCESS)
                            {
                                getValueData = sbGetValueData.ToString();
                            }
                        }
                        else if (valueType == (int)RegistryValueKind.DWord)//32bit符号あり整数
                        {
                            // The byte count from the first query is passed again as the buffer
                            // size for the 4-byte integer.
                            int intGetValueData = 0;

                            if (NativeMethods.RegQueryValueExW(openHandle, regGetValueName, IntPtr.Zero, ref valueType, ref intGetValueData,
                                                               ref byteCount) == ERROR_SUCCESS)
                            {
                                getValueData = intGetValueData;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                getValueData = null;
            }
            finally
            {
                // The handle is closed whenever the open succeeded, including after an exception.
                if (openHandle != UIntPtr.Zero)
                {
                    NativeMethods.RegCloseKey(openHandle);
                }
            }

            return getValueData;
        }

        /// <summary>
        /// レジストリ情報(文字列)を取得して値を返す処理(HKEY_LOCAL_MACHINE)
        /// </summary>
        /// <param name="regKeyName">検索対象のキー名</param>
        /// <param name="regGetValueName">取得データ名</param>
        /// <param name="value">取得した情報（失敗時はnull）</param>
        /// <returns>取得処理成功/失敗</returns>
        public static bool ReadKeyDataStringLocalMachine(string regKeyName, string regGetValueName, ref string value)
        {
            bool getKeySuccessFlag = true;

            try
            {
                value = (string)ReadRegKey(HKEY_LOCAL_MACHINE, regKeyName, regGetValueName);
                // Success requires that a string came back. If the value is a DWord, the cast
                // throws InvalidCastException, the catch returns false, and value keeps its
                // previous content.
                getKeySuccessFlag = value != null;
            }
            catch (Exception)
            {
                getKeySuccessFlag = false;
            }

            return getKeySuccessFlag;
        }

        /// <summary>
        /// レジストリ情報(整数)を取得して値を返す処理(HKEY_LOCAL_MACHINE)
        /// </summary>
        /// <param name="regKeyName">検索対象のキー名</param>
        /// <param name="regGetValueName">取得データ名</param>
        /// <param name="value">取得した情報（失敗時は変更しない）</param>
        /// <returns>取得処理成功/失敗</returns>
        public static bool ReadKeyDataIntLocalMachine(string regKeyName, string regGetValueName, ref int value)
        {
            bool getKeySuccessFlag = true;

            try
            {
                // Unboxing null throws, and so does unboxing a string value. Both are caught, so
                // value keeps its previous content and false is returned, which is why callers
                // reset value themselves on failure.
                value = (int)ReadRegKey(HKEY_LOCAL_MACHINE, regKeyName, regGetValueName);
            }
            catch (Exception)
            {
                getKeySuccessFlag = false;
            }

            return getKeySuccessFlag;
        }

        /// <summary>
        /// レジストリ情報（整数）を取得して値を返す処理(HKEY_CURRENT_USER)
        /// </summary>
        /// <param name="regKeyName">検索対象のキー名</param>
        /// <param name="regGetValueName">取得データ名</param>
        /// <param name="value">取得した情報（失敗時は変更しない）</param>
        /// <returns>取得処理成功/失敗</returns>
        public static bool ReadKeyDataIntCurrentUser(string regKeyName, string regGetValueName, ref int value)
        {
            bool getKeySuccessFlag = true;

            try
            {
                // The current-user read has the same cast and failure behaviour as the
                // machine-wide read above.
                value = (int)ReadRegKey(HKEY_CURRENT_USER, regKeyName, regGetValueName);
            }
            catch (Exception)
            {
                getKeySuccessFlag = false;
            }

            return getKeySuccessFlag;
        }
    }
}
