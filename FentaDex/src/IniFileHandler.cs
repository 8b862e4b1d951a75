using System.Text;

namespace FentaDex
{
    /// <summary>
    /// Thin wrappers over the Win32 private profile string functions for one key at a time.
    /// </summary>
    internal class IniFileHandler
    {
        /// <summary>
        /// INIファイル書き込み
        /// </summary>
        /// <param name="lpAppName">セクション名</param>
        /// <param name="lpKeyName">キー名</param>
        /// <param name="lpString">書き込み文字列</param>
        /// <param name="lpFileName">ファイル名</param>
        public static void WriteIniString(string lpAppName, string lpKeyName, string lpString, string lpFileName)
        {
            NativeMethods.WritePrivateProfileString(lpAppName, lpKeyName, lpString, lpFileName);
        }

        /// <summary>
        /// INIﾌｧｲﾙ読み込み
        /// </summary>
        /// <param name="lpAppName">セクション名</param>
        /// <param name="lpKeyName">キー名</param>
        /// <param name="lpDefault">初期値</param>
        /// <param name="lpFileName">ファイル名</param>
        /// <returns>読み込んだ値</returns>
        public static string ReadIniString(string lpAppName, string lpKeyName, string lpDefault, string lpFileName)
        {
            // A value longer than the buffer comes back cut short; the call's result is not
            // checked.
            StringBuilder sb = new StringBuilder(1024);

            // When the key or file is absent the default is copied into the buffer and returned.
            NativeMethods.GetPrivateProfileString(lpAppName, lpKeyName, lpDefault, sb, (uint)sb.Capacity, lpFileName);

            return sb.ToString();  
        }
    }
}
