/*
 * Declares the Win32 functions called through P/Invoke for window ordering and enumeration, INI
 * file reading and writing, registry access by raw handle, and proxy lookup, plus the EnumWindows
 * callback type.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FentaDex
{
    /// <summary>
    /// Win32 APIの宣言
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// EnumWindowsのコールバック
        /// </summary>
        /// <param name="windowHandle">ウィンドウハンドル</param>
        /// <param name="lParam">アプリケーション定義の値</param>
        /// <returns>列挙を続ける場合true</returns>
        public delegate bool EnumWindowsDelegate(IntPtr windowHandle, IntPtr lParam);

        #region user32.dll
        /// <summary>
        /// Bool results are marshaled as the 4-byte Win32 BOOL; hWndInsertAfter is an int, so the
        /// special insert-after handles are passed as integers.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Runs synchronously and calls the delegate once per top-level window until it returns
        /// false, so the delegate only has to stay alive for the duration of this call.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(EnumWindowsDelegate lpEnumFunc, int lParam);

        /// <summary>
        /// Returns IntPtr.Zero when the window has neither a parent nor an owner.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        #endregion

        #region kernel32.dll
        /// <summary>
        /// nSize is the buffer size in characters, and the return value is the number of characters
        /// copied without the terminating null, so nSize is expected to match the StringBuilder's
        /// capacity.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW")]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
                                                          StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// A null lpKeyName deletes the whole section, and a null lpString deletes only the key.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "WritePrivateProfileStringW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        #endregion

        #region advapi32.dll
        /// <summary>
        /// Returns a Win32 error code, 0 on success; the UIntPtr handle type lets the predefined
        /// root keys be passed as well as opened handles.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyExW(UIntPtr hKey, string lpSubKey, int ulOptions, int samDesired, ref UIntPtr phkResult);

        /// <summary>
        /// lpcbData counts bytes, not characters, so a 256-character StringBuilder needs 512; the
        /// overload taking ref int reads DWORD values.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueExW(UIntPtr hKey, string lpValueName, IntPtr lpReserved, ref int lpType,
                                                  StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueExW(UIntPtr hKey, string lpValueName, IntPtr lpReserved, ref int lpType,
                                                  ref int lpData, ref int lpcbData);

        /// <summary>
        /// Every handle opened by RegOpenKeyExW is released through this call.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int RegCloseKey(UIntPtr hKey);
        #endregion

        #region DWNetSet.dll
        /// <summary>
        /// プロキシ情報取得(成功時0)
        /// </summary>
        [DllImport("DWNetSet.dll", CharSet = CharSet.Unicode)]
        public static extern int GetProxyInfo(ref bool bUseFlag, StringBuilder host, ref int port,
                                              StringBuilder username, StringBuilder password);
        #endregion
    }
}
