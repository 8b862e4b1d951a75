namespace FentaDex.Properties {
    using System;

    /// <summary>
    /// ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        /// <summary>
        /// このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FentaDex.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// すべてについて、現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string MODULE_NAME {
            get {
                return ResourceManager.GetString("MODULE_NAME", resourceCulture);
            }
        }

        internal static string LOGINED_INFO {
            get {
                return ResourceManager.GetString("LOGINED_INFO", resourceCulture);
            }
        }

        internal static string LOGOUTED_INFO {
            get {
                return ResourceManager.GetString("LOGOUTED_INFO", resourceCulture);
            }
        }

        internal static string AUTHENTICATE_HTTP_ERROR_4XX {
            get {
                return ResourceManager.GetString("AUTHENTICATE_HTTP_ERROR_4XX", resourceCulture);
            }
        }

        internal static string AUTHENTICATE_HTTP_ERROR_5XX {
            get {
                return ResourceManager.GetString("AUTHENTICATE_HTTP_ERROR_5XX", resourceCulture);
            }
        }

        internal static string AUTHENTICATE_HTTP_ERROR_TIMEOUT {
            get {
                return ResourceManager.GetString("AUTHENTICATE_HTTP_ERROR_TIMEOUT", resourceCulture);
            }
        }

        internal static string SERVER_DISCONNECT_ERROR {
            get {
                return ResourceManager.GetString("SERVER_DISCONNECT_ERROR", resourceCulture);
            }
        }

        internal static string OTHER_ERROR {
            get {
                return ResourceManager.GetString("OTHER_ERROR", resourceCulture);
            }
        }
    }
}
