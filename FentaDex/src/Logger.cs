/*
 * Writes diagnostic text to one log file per local calendar day under the roaming application data
 * folder, gated by a log mode read from the registry on every call. GetLogmode reduces the
 * registry setting to a mask in which bit 1 enables error records and bit 2 enables trace lines.
 * WriteErrorLog appends a multi-line record: a timestamp, then the error code, the return value,
 * the logging method's parameters and its caller, and finally the exception details, in that
 * order. WriteTraceLog appends one tab-separated, timestamped line to the same file. Both public
 * methods swallow every exception, so a logging failure never reaches the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using Microsoft.Win32;

namespace FentaDex
{
    /// <summary>
    /// Holds no instance state. Each call re-reads the registry and reopens the file, so a changed
    /// LogMode value takes effect on the next call without a restart.
    /// </summary>
    class Logger
    {
        //文字列定数
        public const string REQUEST_URI_KEY = "request";

        //整数定数
        private const string CODE_FORMAT = "X8";

        //ログファイルの保存先
        private const string LOG_FILE_DIR = @"DRAVONOR\DocuWorks\DocuWorks Service Client\FentaDex\log\\";
        //ログファイル
        private const string LOGFILENAME = "TraceLog";
        //拡張子
        private const string LOGFILE_EXTENSION = ".log";

        //レジストリのキー
        private const string LOGMODE_KEY = @"SOFTWARE\DRAVONOR\DocuWorks\DocuWorks Service Client\FentaDex";
        //レジストリ値の名前
        private const string LOGMODE_VALUE_NAME = "LogMode";
        //レジストリの値(トレースログ)
        private const uint LOGMODE_TRACE_LOG = 2;
        //レジストリの値(エラーログ)
        private const uint LOGMODE_EXCEPTION_LOG = 1;
        //レジストリの値(ログを出力しない)
        private const uint LOGMODE_NO_LOG = 0;

        //レジストリの値を読み取る時のエラー用の値
        private const int REGVALUE_NG = -1;

        #region フレーム数
        //フレーム数(WriteStackLog呼び出し元、WriteErrorLog)
        private const int FRAME_NUM = 2;
        //フレーム数(WriteStackLogの呼び出し元の呼び出し元。エラーなどを出力したメソッドの呼び出し元)
        private const int FRAME_NUM_CALLER = 3;
        #endregion フレーム数

        #region WriteErrorLog
        /// <summary>
        /// ログモードの設定値が「1」または「3」の場合に、エラーのスタックを書き込む。
        /// </summary>
        /// <param name="ex">例外</param>
        /// <param name="errorCode">エラーコード</param>
        /// <param name="returnVal">返り値</param>
        /// <param name="arg">引数</param>
        public static void WriteErrorLog(Exception ex, long? errorCode, object returnVal, params object[] arg)
        {
            try
            {
                // Bit 1 of the combined mask must be set, so mode 1 or 3 writes error records and
                // mode 2 alone does not.
                if ((GetLogmode() & LOGMODE_EXCEPTION_LOG) > 0)
                {
                    DateTime nowTime = DateTime.Now;
                    // MakeLogFile returns an empty string when the application data folder cannot
                    // be resolved, and then the record is skipped.
                    string logPath = MakeLogFile(nowTime);
                    if (!string.IsNullOrEmpty(logPath))
                    {
                        // FileShare.None holds the file exclusively while the record is written.
                        // If another process already has it open, the FileStream constructor
                        // throws, the outer catch drops the exception, and that record is lost.
                        using (StreamWriter sw = new StreamWriter(new FileStream(logPath,
                            FileMode.Append, FileAccess.Write, FileShare.None),
                         Encoding.UTF8))
                        {

                            // DateTime.ToString uses the current culture and omits milliseconds,
                            // so they are appended after a dot without zero padding; for example,
                            // 7 ms gives ".7" rather than ".007".
                            sw.WriteLine(nowTime.ToString() + "." + nowTime.Millisecond.ToString());

                            //エラーコード出力
                            WriteErrorCodeLog(sw, errorCode);

                            //戻り値出力
                            WriteReturnValueOfCallingMethodLog(sw, returnVal);

                            //スタック情報出力
                            WriteStackLog(sw, arg);

                            //例外情報出力
                            WriteExceptionLog(sw, ex);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //処理を続行する。
            }
        }

        /// <summary>
        /// レジストＴリから取得した設定値の取得
        /// </summary>
        /// <returns>設定値</returns>
        private static uint GetLogmode()
        {
            // The mask starts at zero and only bits 1 and 2 are added, so the result is always 0
            // to 3 whatever else the registry holds; for example, a stored 7 yields 3 and a stored
            // 4 yields 0.
            uint logMode = LOGMODE_NO_LOG;
            int regLocalLogmode = REGVALUE_NG;
            int regCurrentLogmode = REGVALUE_NG;

            //管理ユーザーのレジストリキーの値を取得
            if (!RegistryGetSet.ReadKeyDataIntLocalMachine(LOGMODE_KEY, LOGMODE_VALUE_NAME, ref regLocalLogmode))
            {
                // The read helpers leave the ref value unchanged when they fail, so this reset is
                // what marks the value as absent.
                regLocalLogmode = REGVALUE_NG;
            }

            //ユーザーのレジストリキーの値を取得
            if (!RegistryGetSet.ReadKeyDataIntCurrentUser(LOGMODE_KEY, LOGMODE_VALUE_NAME, ref regCurrentLogmode))
            {
                regCurrentLogmode = REGVALUE_NG;
            }

            //ユーザーのレジストリキーがないとき
            if (regCurrentLogmode == REGVALUE_NG)
            {
                //管理ユーザーのレジストリキーの値がある場合
                if (regLocalLogmode != REGVALUE_NG)
                {
                    //管理ユーザーのレジストリキーの値からログモードを設定する。
                    if ((regLocalLogmode & LOGMODE_EXCEPTION_LOG) > 0)
                    {
                        // The machine-wide value is consulted only when no current-user value
                        // could be read.
                        logMode++;
                    }
                    if ((regLocalLogmode & LOGMODE_TRACE_LOG) > 0)
                    {
                        logMode += LOGMODE_TRACE_LOG;
                    }
                }
            }
            else
            {
                //ユーザーのレジストリキーの値からログモードを設定する。
                if ((regCurrentLogmode & LOGMODE_EXCEPTION_LOG) > 0)
                {
                    // This branch runs whenever a current-user value was read, so even a stored 0
                    // overrides the machine value; for example, user 0 with machine 3 disables all
                    // logging.
                    logMode++;
                }
                if ((regCurrentLogmode & LOGMODE_TRACE_LOG) > 0)
                {
                    logMode += LOGMODE_TRACE_LOG;
                }
            }
            return logMode;
        }

        /// <summary>
        /// ログファイルのフルパスを作成して返す。
        /// </summary>
        /// <param name="dateTime">日時</param>
        /// <returns>ログファイルのフルパス</returns>
        private static string MakeLogFile(DateTime dateTime)
        {
            string logPath = string.Empty;

            // ApplicationData is the roaming per-user folder. An empty result leaves logPath
            // empty.
            string appdataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            if (!string.IsNullOrEmpty(appdataFolder))
            {
                //ログを置くフォルダパス
                string logFileFolder = Path.Combine(appdataFolder, LOG_FILE_DIR);

                // CreateDirectory also creates any missing intermediate folders. A failure here
                // throws into the calling public method's catch.
                if (!Directory.Exists(logFileFolder))
                {
                    Directory.CreateDirectory(logFileFolder);
                }

                // LOG_FILE_DIR ends with separators, so plain concatenation produces a valid path.
                // The name is the prefix plus a four-digit year, a two-digit month and a two-digit
                // day; for example, month 3, day 5 ends in "0305.log". Error and trace records
                // share that file.
                logPath = logFileFolder + LOGFILENAME + dateTime.Year.ToString() + dateTime.Month.ToString("d2")
                    + dateTime.Day.ToString("d2") + LOGFILE_EXTENSION;
            }
            return logPath;
        }

        /// <summary>
        /// エラーコードをログに出力する。
        /// </summary>
        private static void WriteErrorCodeLog(StreamWriter sw, long? errorCode)
        {
            string output = string.Empty;

            if ((sw != null) && (errorCode.HasValue))
            {
                // The "X8" format gives at least eight uppercase, zero-padded hex digits; for
                // example, 255 becomes 000000FF. A null code leaves the value after the label
                // empty.
                output = errorCode.Value.ToString(CODE_FORMAT);
            }

            sw.WriteLine("\t-Informations of errorCode");
            sw.WriteLine("\t\tErrorCode: " + output);
        }
        #endregion WriteErrorLog

        #region WriteTraceLog

        /// <param name="returnVal">返り値</param>
        private static void WriteReturnValueOfCallingMethodLog(StreamWriter sw, object returnVal)
        {
            string output = string.Empty;

            if ((sw != null) && (returnVal != null))
            {
                // A null return value is written as an empty string after the label.
                output = returnVal.ToString();
            }

            sw.WriteLine("\t-Informations of return value");
            sw.WriteLine("\t\tReturn value: " + output);
        }

        //スタック情報と引き数情報、何番目の値かを出力  arg…呼び出し元の引数
        private static void WriteStackLog(StreamWriter sw, params object[] arg)
        {
            if (sw != null)
            {
                //呼び出し元の逆引き情報
                StackTrace stack = new StackTrace(true);

                //呼び出し元のファイル、メソッドのフレーム  一つ上のフレーム(メソッド)を見る(WriteStackLog呼び出し元)
                MethodBase targetMethod = stack.GetFrame(FRAME_NUM).GetMethod();
                // Frames count from WriteStackLog itself: frame 0 is WriteStackLog, 1 is
                // WriteErrorLog, 2 is the method that logged, and 3 is that method's caller. These
                // indices hold only while WriteStackLog is called directly from WriteErrorLog and
                // WriteErrorLog is called directly by the code reporting the error.
                MethodBase callerMethod = stack.GetFrame(FRAME_NUM_CALLER).GetMethod();
                
                //呼び出し元の引き数情報
                ParameterInfo[] parameters = targetMethod.GetParameters();

                sw.WriteLine("\t-Informations of methods or files");

                //呼び出し元のメソッド名
                sw.WriteLine("\t\tMethod name: " + targetMethod.Name);
                sw.WriteLine("\t\t-Parameter's name and value");

                //呼び出し元の引き数の名前と変数の値をファイルに出力する
                foreach (ParameterInfo param in parameters)
                {
                    string value = string.Empty;
                    int pos = param.Position;

                    // Arguments are matched to parameters by position. Listing stops at the first
                    // parameter with no supplied value and ignores extra values; for example, a
                    // three-parameter method that passes two values logs parameters 0 and 1 only.
                    if (arg.Length < pos + 1)
                    {
                        break;
                    }

                    if (arg[pos] != null)
                    {
                        value = arg[pos].ToString();
                    }
                    else
                    {
                        value = "NULL";
                    }

                    // This uses the TextWriter format overload, so the position, the name and the
                    // value fill {0}, {1} and {2}.
                    sw.WriteLine("\t\t\t[Parameter {0}] name:{1}, value:{2}", pos, param.Name, value);

                }

                //呼び出し元の呼び出し元のメソッド名
                sw.WriteLine("\t\tCaller's method name: " + callerMethod.Name);
                
            }
        }

        /// <summary>
        /// 例外情報をログに出力する。
        /// </summary>
        private static void WriteExceptionLog(StreamWriter sw, Exception ex)
        {
            if (sw != null)
            {
                sw.WriteLine("\t-Informations of exception");
                // ex must not be null. A null ex throws here, after the earlier sections were
                // written, and WriteErrorLog's catch swallows the exception.
                sw.WriteLine("\t\tException type: " + ex.GetType().ToString());
                sw.WriteLine("\t\tMessage:" + ex.Message);

                if (ex is System.Net.WebException)
                {
                    System.Net.WebException wex = ex as System.Net.WebException;

                    //WebExceptionの追加情報を入力する。
                    if (wex.Data.Contains(REQUEST_URI_KEY))
                    {
                        // The request URI appears only if the code that threw stored it in Data
                        // under REQUEST_URI_KEY. The key is public so that code can use the same
                        // name.
                        sw.WriteLine("\t\tRequest URI: " + wex.Data[REQUEST_URI_KEY]);
                    }

                    //WebExceptionの情報を入力する
                    sw.WriteLine("\t\tResponse URI: " + (wex.Response != null ? wex.Response.ResponseUri : null));
                    // When no response was received, Response is null and the Response URI line
                    // ends after its label.
                    sw.WriteLine("\t\tStatus: " + wex.Status);
                }
            }
        }
        #endregion WriteErrorLog

        /// <summary>
        /// トレースログを出力する。
        /// </summary>
        /// <param name="message">log message</param>
        public static void WriteTraceLog(string message)
        {
            try
            {
                // Bit 2 of the mask must be set, so mode 2 or 3 writes trace lines.
                if ((GetLogmode() & LOGMODE_TRACE_LOG) > 0)
                {
                    DateTime nowTime = DateTime.Now;

                    // Unlike WriteErrorLog, the path is not checked for empty here. An empty path
                    // makes FileStream throw, which the catch below swallows.
                    using (StreamWriter sw = new StreamWriter(new FileStream(MakeLogFile(nowTime),
                    FileMode.Append, FileAccess.Write, FileShare.None),
                    Encoding.UTF8))
                    {
                        //トレースログにメッセージを出力
                        sw.Write(nowTime.ToString() + "." + nowTime.Millisecond.ToString());
                        sw.Write("\t");
                        sw.Write(message);
                        // Each line ends with an explicit CRLF rather than WriteLine, whose line
                        // ending follows Environment.NewLine.
                        sw.Write("\r\n");
                    }
                }
            }
            catch (Exception)
            {
                //処理を続行する。
            }
        }
    }
}
