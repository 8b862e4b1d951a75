/*
 * Encrypts strings with Windows DPAPI bound to the current user, using the password as additional
 * entropy, and returns them as Base64. Decryption tries DPAPI first. When that fails, it falls
 * back to AES-256-CBC with a key and IV derived from the password alone, so strings stored that
 * way still decrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FentaDex
{
    /// <summary>
    /// 利用者の資格情報(DPAPI)とパスワードを元にした文字列の暗号化/復号化
    /// </summary>
    internal class Cryptography
    {
        /// <summary>
        /// 鍵生成用のソルト
        /// </summary>
        private static readonly byte[] SALT = Encoding.UTF8.GetBytes("FentaDex.Token");

        /// <summary>
        /// 鍵生成の繰り返し回数
        /// </summary>
        private const int ITERATIONS = 1000;

        /// <summary>
        /// 文字列を暗号化する
        /// </summary>
        /// <param name="sourceString">暗号化する文字列</param>
        /// <param name="password">パスワード</param>
        /// <returns>暗号化された文字列(Base64)</returns>
        public static string EncryptString(string sourceString, string password)
        {
            byte[] source = Encoding.UTF8.GetBytes(sourceString);

            // 鍵は利用者のログオン資格情報から生成される(パスワードは追加のエントロピー)
            byte[] encrypted = ProtectedData.Protect(source, Encoding.UTF8.GetBytes(password), DataProtectionScope.CurrentUser);
            // Base64 lets the encrypted bytes be stored as text; decryption needs the same Windows
            // user and the same password.
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// 文字列を復号化する
        /// </summary>
        /// <param name="sourceString">暗号化された文字列(Base64)</param>
        /// <param name="password">パスワード</param>
        /// <returns>復号化された文字列(空または復号できない場合は空文字列)</returns>
        public static string DecryptString(string sourceString, string password)
        {
            if (string.IsNullOrEmpty(sourceString))
            {
                return string.Empty;
            }

            try
            {
                // Text that is not valid Base64 throws here and ends in the outer catch with an
                // empty result.
                byte[] source = Convert.FromBase64String(sourceString);
                try
                {
                    // Throws CryptographicException when the data was not DPAPI-protected, was
                    // protected by another user, or was protected with a different password.
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(source, Encoding.UTF8.GetBytes(password), DataProtectionScope.CurrentUser));
                }
                catch (CryptographicException)
                {
                    // 以前の形式(パスワードのみから生成した鍵)で保存された文字列
                }

                // A wrong password here usually fails the PKCS7 padding check, which also ends in
                // an empty result.
                using (RijndaelManaged rijndael = CreateRijndael(password))
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
                {
                    byte[] decrypted = decryptor.TransformFinalBlock(source, 0, source.Length);
                    return Encoding.UTF8.GetString(decrypted);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteErrorLog(ex, null, string.Empty);
                // Every failure returns empty, the same as empty input, so callers cannot tell the
                // two apart.
                return string.Empty;
            }
        }

        /// <summary>
        /// パスワードから鍵と初期化ベクタを生成する
        /// </summary>
        /// <param name="password">パスワード</param>
        /// <returns>暗号化オブジェクト</returns>
        private static RijndaelManaged CreateRijndael(string password)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.KeySize = 256;
            rijndael.BlockSize = 128;
            rijndael.Mode = CipherMode.CBC;
            rijndael.Padding = PaddingMode.PKCS7;

            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, SALT, ITERATIONS))
            {
                // The key (32 bytes for 256 bits) and then the IV (16 bytes) are taken in that
                // order from one PBKDF2 stream over the fixed salt with 1000 iterations. Swapping
                // the two calls would change both values and break decryption of existing strings.
                rijndael.Key = deriveBytes.GetBytes(rijndael.KeySize / 8);
                rijndael.IV = deriveBytes.GetBytes(rijndael.BlockSize / 8);
            }
            return rijndael;
        }
    }
}
