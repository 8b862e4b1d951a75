/*
 * Supplies the static helpers behind the HTTP layer: proxy lookup through a native call, URL
 * checking, AES decryption keyed to the current Windows user, registry reads and writes,
 * instance-record checks, HRESULT mapping and request signing. Signing runs in three steps.
 * CreateNonce gives a time-based GUID string. GetOrderedStringInRequest flattens the method, URL,
 * selected headers and any POST body from a dictionary into one lower-cased '&'-joined string.
 * Sign then turns that string into a URL-encoded Base64 HMAC-SHA512. The registry helpers answer
 * missing keys with an empty string or false rather than an exception.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;
using FluentCassandra;
using System.Collections.Generic;
using DWLocationInfoServiceLib.DataStruct;
using System.Web;
using System.IO;
using System.Runtime.Remoting;
using Newtonsoft.Json;

namespace DWLocationInfoServiceLib.Utility
{
    public sealed class UtilityHelper
    {
        /// <summary>
        /// Buffer capacities for GetProxyInfo's output strings; PORT_DEFAULT is the port used if
        /// the call leaves it untouched, and SUCCED_RETURN is the native success code.
        /// </summary>
        private const int HOST_LENGTH = 2048;
        private const int PORT_DEFAULT = 0;
        private const int USERNAME_LENGTH = 255;
        private const int PASSWORD_LENGTH = 255;
        private const int SUCCED_RETURN = 0;

        [DllImport("DWNetSet.dll", CharSet = CharSet.Unicode)]
        private static extern int GetProxyInfo(
            ref bool bUseFlag, StringBuilder host, ref int port,
            StringBuilder username, StringBuilder password);

        private UtilityHelper() { }

        public static IWebProxy CreateProxy()
        {
            bool use = false;
            StringBuilder sbHost = new StringBuilder(HOST_LENGTH);
            int port = PORT_DEFAULT;
            StringBuilder sbUserName = new StringBuilder(USERNAME_LENGTH);
            StringBuilder sbPassword = new StringBuilder(PASSWORD_LENGTH);

            // Both conditions are required: a successful call that reports the use flag as false
            // still falls through to the system proxy.
            if (GetProxyInfo(ref use, sbHost, ref port, sbUserName, sbPassword)
                                                       == SUCCED_RETURN && use)
            {
                // The address is host:port, so host "proxy" and port 8080 give "proxy:8080". The
                // true argument bypasses the proxy for local addresses, and credentials are
                // attached even when the user name and password are empty.
                return (new WebProxy(sbHost.ToString() + ":" + Convert.ToString(port), true)
                {
                    Credentials = new NetworkCredential(sbUserName.ToString(), sbPassword.ToString())
                });
            }

            //Getに失敗した場合は、システムプロクシを取得
            return WebRequest.GetSystemWebProxy();
        }

        public static bool IsUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            return Regex.IsMatch(url, ConstData.URL_FORMAT);
        }

        /// <summary>
        /// 文字列の復号化を行う。
        /// </summary>
        /// <param name="decryptStr">暗号化された文字列</param>
        /// <returns>復号化された文字列</returns>
        public static string AES256Decrypt(string decryptStr)
        {
            // Null gives an empty string, but text that is not valid Base64 makes FromBase64String
            // throw FormatException, because that call sits outside the try.
            if (decryptStr == null)
                return string.Empty;

            byte[] decryptByte = System.Convert.FromBase64String(decryptStr);

            // AES with a 256-bit key and 128-bit block, in CBC mode with PKCS7 padding;
            // FeedbackSize only matters in feedback modes and has no effect here. Key and IV both
            // come from the current user's SID, so only data encrypted for the same Windows user
            // decrypts.
            RijndaelManaged r_cryptKey = new RijndaelManaged();
            r_cryptKey.Mode = CipherMode.CBC;
            r_cryptKey.KeySize = 256;
            r_cryptKey.BlockSize = 128;
            r_cryptKey.FeedbackSize = 8;
            r_cryptKey.Padding = PaddingMode.PKCS7;

            byte[] decrypted = null;
            try
            {
                // A wrong key or corrupt padding raises CryptographicException, which is caught
                // and turned into an empty string.
                decrypted = r_cryptKey.CreateDecryptor(GetSecretKey(), GetIV())
                                              .TransformFinalBlock(decryptByte, 0, decryptByte.Length);
            }
            catch
            {
                return string.Empty;
            }
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }


        /// <summary>
        /// レジスト文字列を取得(データID、ユーザIDなど)
        /// </summary>
        /// <param name="strSubKey">レジストリキー</param>
        /// <param name="strName">レジストリバリュー名</param>
        /// <returns>取得成功時バリュー名の値 失敗時string.Empty</returns>
        public static string ReadStringRegister(RegistryKey key, string strSubKey, string strName)
        {
            // Returns the value's ToString text, so a DWORD comes back in decimal form, e.g. 1
            // becomes "1", which is how HttpHelper reads UseFlag. A null root, missing key or
            // missing value yields an empty string.
            if (key == null)
            {
                return string.Empty;
            }
            RegistryKey loKey = key.OpenSubKey(strSubKey);
            if (loKey == null)
            {
                return string.Empty;
            }

            object loValue = loKey.GetValue(strName);
            if (loValue == null)
            {
                loKey.Close();
                return string.Empty;
            }
            loKey.Close();
            return loValue.ToString();
        }


        /// <summary>
        /// レジスト文字列を取得(データID、ユーザIDなど)
        /// </summary>
        /// <param name="strSubKey">レジストリキー</param>
        /// <param name="strName">レジストリバリュー名</param>
        /// <returns>取得成功時バリュー名の値 失敗時string.Empty</returns>
        public static string ReadBinaryRegister(RegistryKey key, string strSubKey, string strName)
        {
            // Same lookups as ReadStringRegister, but the value must be binary, since any other
            // type makes the byte[] cast throw InvalidCastException. The bytes come back as
            // Base64, the form AES256Decrypt takes.
            if (key == null)
            {
                return string.Empty;
            }
            RegistryKey loKey = key.OpenSubKey(strSubKey);
            if (loKey == null)
            {
                return string.Empty;
            }

            object loValue = loKey.GetValue(strName);
            if (loValue == null)
            {
                loKey.Close();
                return string.Empty;
            }

            byte[] loBinaryValue = (byte[])loValue;

            loKey.Close();
            return Convert.ToBase64String(loBinaryValue);
        }

        /// <summary>
        /// Always throws: a non-negative code becomes ERROR_OTHER, and a negative code is mapped
        /// onto the 0x80040000 range.
        /// </summary>
        public static void ThrowErrorException(int errorCode)
        {
            if (errorCode >= 0)
            {
                // 内部エラー
                throw new COMException(string.Empty, ConstData.ERROR_OTHER);
            }
            else
            {
                // For example, n = -16 gives 0x80040000 + 16 = 0x80040010, and the unchecked cast
                // turns that long into the negative int COMException takes.
                int resultErrorCode = (int)(ConstData.OFFSET_COM_ERRORCODE - errorCode);
                throw new COMException(string.Empty, resultErrorCode);
            }
        }

        /// <summary>
        /// SHA-256 of the binary SID gives exactly the 32 bytes a 256-bit AES key needs, and the
        /// same user always gets the same key.
        /// </summary>
        private static byte[] GetSecretKey()
        {
            var wi = WindowsIdentity.GetCurrent();
            SecurityIdentifier sid = wi.User;
            int length = sid.BinaryLength;
            byte[] binSid = new byte[length];
            sid.GetBinaryForm(binSid, 0);

            byte[] SecretKey = null;
            using (SHA256 sha256 = SHA256.Create())
            {
                SecretKey = sha256.ComputeHash(binSid);
            }
            return SecretKey;
        }

        /// <summary>
        /// MD5 of the same SID gives the 16 bytes matching the 128-bit block, so the IV is fixed
        /// per user rather than per message.
        /// </summary>
        private static byte[] GetIV()
        {
            var wi = WindowsIdentity.GetCurrent();
            SecurityIdentifier sid = wi.User;
            int length = sid.BinaryLength;
            byte[] binSid = new byte[length];
            sid.GetBinaryForm(binSid, 0);

            byte[] IV = null;
            using (MD5 md5 = MD5.Create())
            {
                IV = md5.ComputeHash(binSid);
            }
            return IV;
        }

        // 04:00AM
        public static bool CheckAfterFourHourAM()
        {
            // Returns true when no timestamp is stored, or when it is now 04:00 or later and the
            // stored time is before today's midnight. If the stored time is yesterday 23:00, the
            // result is false at 03:59 and true at 04:00; if it is today 00:30, the result stays
            // false all day. Local time is used, and text DateTime.Parse cannot read throws
            // FormatException.
            DateTime now = DateTime.Now;
            string storedDate = UtilityHelper.ReadStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_CURRENTTIME);
            if (string.IsNullOrEmpty(storedDate))
            {
                return true;
            }
            DateTime lastDate = DateTime.Parse(storedDate);
            DateTime todayMidnight = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0); //AM00:00

            if (now.Hour >= 4 && todayMidnight > lastDate)
            {
                return true;
            }
            return false;
        }

        // Instance key
        public static bool CheckSecurityKeyExist()
        {
            // True only when both values are present and non-empty, so it is false right after
            // CleanInstanceInfo blanks them.
            string instanceId = UtilityHelper.ReadStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_ID);
            string key = UtilityHelper.ReadStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_KEY);
            if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            return true;
        }

        public static void CleanInstanceInfo()
        {
            // The Instance subkey is created first because WriteStringRegister opens existing keys
            // only; the results of the three writes below are ignored.
            if (!RegisterKeyIsExist(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_ROOTPATH, ConstData.SECURITY_INSTANCE_KEY_DIR))
            {
                UtilityHelper.CreateKeyRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_ROOTPATH, ConstData.SECURITY_INSTANCE_KEY_DIR);
            }
            // Blanking instead of deleting leaves the values present but empty, which
            // CheckSecurityKeyExist and CheckAfterFourHourAM both treat as absent.
            UtilityHelper.WriteStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_ID, "");
            UtilityHelper.WriteStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_KEY, "");
            UtilityHelper.WriteStringRegister(Registry.CurrentUser, ConstData.SECURITY_INSTANCE_KEY_PATH, ConstData.SECURITY_INSTANCE_CURRENTTIME, "");

        }

        /// <summary>
        /// Never creates keys, so a missing subkey returns false. The value is written as a string,
        /// and any exception, such as missing write access, also returns false.
        /// </summary>
        public static bool WriteStringRegister(RegistryKey key, string strSubKey, string strName, string strValue)
        {
            if (key == null)
            {
                return false;
            }
            RegistryKey loKey = null;
            try
            {
                loKey = key.OpenSubKey(strSubKey, true);
                if (loKey == null)
                {
                    return false;
                }
                loKey.SetValue(strName, strValue);
                loKey.Close();
                return true;
            }
            catch (Exception)
            {
                if (loKey != null)
                    loKey.Close();
                return false;
            }
        }

        public static bool RegisterKeyIsExist(RegistryKey key, string strSubKey, string dir)
        {
            if (key == null)
                return false;
            RegistryKey loKey = null;

            try
            {
                // Opened writable, so a key the user can only read throws; the exception is caught
                // and reported as not existing.
                loKey = key.OpenSubKey(strSubKey, true);
                if (loKey == null)
                    return false;

                string[] subKeyNames = loKey.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    if (subKeyName.ToLower() == dir.ToLower())
                    {
                        loKey.Close();
                        return true;
                    }
                }
                loKey.Close();
                return false;
            }
            catch (Exception)
            {
                if (loKey != null)
                    loKey.Close();
                return false;
            }
        }

        /// <summary>
        /// Creates strSubKey if missing, then the dir child under it. CreateSubKey on an existing
        /// child simply opens it, so repeated calls still return true.
        /// </summary>
        public static bool CreateKeyRegister(RegistryKey key, string strSubKey, string dir)
        {
            if (key == null)
                return false;

            RegistryKey loKey = null;
            try
            {
                loKey = key.OpenSubKey(strSubKey, true);
                if (loKey == null)
                {
                    key.CreateSubKey(strSubKey);
                    loKey = key.OpenSubKey(strSubKey, true);
                    if (loKey == null)
                        return false;
                }
                loKey.CreateSubKey(dir);
                loKey.Close();

                return true;
            }
            catch (Exception)
            {
                if (loKey != null)
                    loKey.Close();
                return false;
            }
        }

        /// <summary>
        /// Nonce値を作成する。
        /// </summary>
        /// <returns>作成したNonce値</returns>
        public static string CreateNonce()
        {
            // ガイドを生成
            return FluentCassandra.GuidGenerator.GenerateTimeBasedGuid().ToString();
        }

        /// <summary>
        /// Http情報
        /// </summary>
        public static string GetOrderedStringInRequest(Dictionary<string, string> requestDic,
            ControllerType controllerType)
        {
            string requestbodyString = string.Empty;
            string requestString = string.Empty;
            string orderedString = string.Empty;
            char separate = '&';
            string httpMethod = string.Empty;
            string url = string.Empty;
            string UserAgent = string.Empty;
            string clientId = string.Empty;
            string instanceId = string.Empty;
            string authorization = string.Empty;
            string nonce = string.Empty;
            string body = string.Empty;

            // Only the HTTP method and, for LOG_REGISTER, the request body depend on the
            // controller type; the other types are GETs whose signed text has no body part.
            switch (controllerType)
            {
                case ControllerType.LOG_REGISTER:
                    {

                        // post
                        httpMethod = ConstData.HTTP_POST_METHOD;

                        // register logdata
                        requestDic.TryGetValue(ConstData.HTTP_BODY, out requestbodyString);
                        requestString += requestbodyString;

                        break;
                    }
                case ControllerType.ENTRY:
                    {
                        // get
                        httpMethod = ConstData.HTTP_GET_METHOD;
                        break;
                    }
                case ControllerType.LOG_HISTORY_TRAY:
                    {
                        // get
                        httpMethod = ConstData.HTTP_GET_METHOD;
                        break;
                    }
                case ControllerType.LOG_HISTORY_DOC:
                    {
                        // get
                        httpMethod = ConstData.HTTP_GET_METHOD;
                        break;
                    }
                case ControllerType.INSTANCE_APPLY:
                    {
                        // get
                        httpMethod = ConstData.HTTP_GET_METHOD;
                        break;
                    }
            }
            orderedString += httpMethod + separate;
            // A missing key sets the out value to null, which concatenates as empty, so the method
            // and url slots are always present even when empty.
            requestDic.TryGetValue(ConstData.HTTP_URL, out url);
            orderedString += url + separate;

            requestDic.TryGetValue(ConstData.HTTP_HEADER_UserAgent, out UserAgent);
            requestDic.TryGetValue(ConstData.CLIENT_ID_KEY, out clientId);
            requestDic.TryGetValue(ConstData.HTTP_HEADER_InstanceId, out instanceId);
            requestDic.TryGetValue(ConstData.HTTP_HEADER_Authorization, out authorization);
            requestDic.TryGetValue(ConstData.HTTP_NONCE, out nonce);
            if (!string.IsNullOrEmpty(UserAgent))
            {
                orderedString += ConstData.HTTP_HEADER_UserAgent + "=" + UserAgent + separate;
            }
            if (!string.IsNullOrEmpty(authorization))
            {
                orderedString += ConstData.HTTP_HEADER_Authorization + "=" + "Bearer " + authorization + separate;
            }
            if (!string.IsNullOrEmpty(clientId))
            {
                orderedString += ConstData.CLIENT_ID_KEY + "=" + clientId + separate;
            }
            if (!string.IsNullOrEmpty(instanceId))
            {
                orderedString += ConstData.HTTP_HEADER_InstanceId + "=" + instanceId + separate;
            }
            if (!string.IsNullOrEmpty(nonce))
            {
                orderedString += ConstData.HTTP_NONCE + "=" + nonce;
            }
            if (!string.IsNullOrEmpty(requestString))
            {
                orderedString += separate + requestString;
            }
            // Removes the trailing '&' left when the last field written was not Nonce and there is
            // no body.
            orderedString = orderedString.TrimEnd(separate);
            // The whole text, token and JSON body included, is lowercased, so letter case in any
            // input does not change the signature.
            orderedString = orderedString.ToLower();
            return orderedString;
        }

        /// <summary>
        /// 署名を作成する。
        /// </summary>
        /// <param name="key">Nonce + 証明書の共通鍵</param>
        /// <param name="source">作成する署名の元となるソース</param>
        /// <returns>作成した署名</returns>
        public static string Sign(string key, string source)
        {
            // An empty source gives an empty signature. A null or empty key becomes "", and the
            // key is trimmed and lowercased before use, so " AbC " and "abc" sign alike.
            try
            {
                if (String.IsNullOrEmpty(source))
                {
                    return String.Empty;
                }
                if (String.IsNullOrEmpty(key))
                {
                    key = "";
                }
                key = key.ToLower().Trim();

                byte[] aKey = Encoding.UTF8.GetBytes(key);
                byte[] bContent = System.Text.Encoding.UTF8.GetBytes(source);
                if (aKey == null || bContent == null)
                {
                    return String.Empty;
                }

                // 暗号の作成
                HMACSHA512 hasher = new HMACSHA512(Encoding.UTF8.GetBytes(key));
                if (hasher == null)
                {
                    return String.Empty;
                }
                // HMAC-SHA512 yields 64 bytes, which Base64 renders as 88 characters ending in
                // "==".
                byte[] hash = hasher.ComputeHash(bContent);
                if (hash == null)
                {
                    return String.Empty;
                }
                string base64 = Convert.ToBase64String(hash);
                if (base64 == null)
                {
                    return String.Empty;
                }
                // UrlEncode escapes the Base64 characters '+', '/' and '=', so '=' becomes %3d in
                // the returned signature.
                return HttpUtility.UrlEncode(base64);
            }
            catch (Exception e)
            {
                // Any exception is written to the console and an empty string is returned, the
                // same result as for an empty source.
                Console.WriteLine(e);
            }
            return String.Empty;
        }
    }
}
