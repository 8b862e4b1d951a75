using System;
using DWLocationInfoServiceLib.DataStruct;
using DWLocationInfoServiceLib.Utility;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;

namespace FentaDex {
    /// <summary>
    /// DWLocationInfoServicelibからクライアントの通信を行うクラス
    /// </summary>
    internal class IpcClient {
        /// <summary>
        /// Read once, when the type is first used. The sign-in executable is looked for in the
        /// parent folder of this install path.
        /// </summary>
        private static string DWTOInstallPath = UtilityHelper.ReadStringRegister(Registry.LocalMachine, ConstData.DWTO_KEY, ConstData.DWTO_INSTALL_PATH);
        /// <summary>
        /// IpcのServerの名前
        /// </summary>
        private const string IPC_NAME_FORM = "ipc://ipcAuthenticationLocation{0}/requestToken";
        /// <summary>
        /// FentaDexのプロセス名
        /// </summary>
        private const string FENTADEX_NAME = "FentaDex.exe";
        /// <summary>
        /// リトライ用の待ち時間
        /// </summary>
        private const int SLEEP_TIME = 1000;
        /// <summary>
        /// リトライワークトンの最大値
        /// </summary>
        private const int WAKEUP_RETRY_MAX = 10;
        /// <summary>
        /// リモートオブジェクト
        /// </summary>
        private IpcRemoteObject _RemoteObject;
        /// <summary>
        /// リモートオブジェクト
        /// </summary>
        public IpcRemoteObject RemoteObject {
            get => _RemoteObject;
            set => _RemoteObject = value;
        }

        /// <summary>
        /// DWLocationInfoServicelibからクライアントの通信を行うクラス
        /// </summary>
        public IpcClient() {
            string ipcAuthLocation = string.Empty;
            try {
                //ipcサーバー名の調整
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                ipcAuthLocation = string.Format(IPC_NAME_FORM, currentUser.User.ToString());
                //FentaDexとの通信
                IpcClientChannel clientChannel = new IpcClientChannel();
                // Registering a second client channel in the same process throws
                // RemotingException. That is caught so later instances still get a proxy.
                ChannelServices.RegisterChannel(clientChannel, true);
            } catch (RemotingException) {
            } finally {
                // GetObject only builds a proxy and contacts no server. An unreachable server
                // shows up only on the first call through RemoteObject.
                RemoteObject = Activator.GetObject(typeof(IpcRemoteObject), ipcAuthLocation) as IpcRemoteObject;
            }
        }

        /// <summary>
        /// Ipcのクライアントからサーバーまたはサーバーからクライアントのデータ転送を行い
        /// </summary>
        public void DataTranceFromClient(bool modeBackground) => RemoteObject.DataTrance(modeBackground);

        /// <summary>
        /// FentaDexとの接続を確認し、
        /// 接続できない場合は起動する
        /// </summary>
        public void ConfirmAndWakeupFentaDexProcess() {
            // Makes up to WAKEUP_RETRY_MAX attempts, sleeping SLEEP_TIME ms after each: 10
            // × 1000 ms, so about 10 s at most. It returns without an error even when every
            // attempt fails.
            for (int retryIndex = 0; retryIndex < WAKEUP_RETRY_MAX; retryIndex++) {
                if (ConnectTest()) { return; }
                // Only the first failed attempt starts FentaDex.exe; the others wait for it to answer.
                if (retryIndex == 0) {
                    //起動
                    DirectoryInfo parentDirInfo = new DirectoryInfo(DWTOInstallPath);
                    string strFentaDexPath = Path.Combine(parentDirInfo.Parent.FullName, FENTADEX_NAME);
                    Process.Start(strFentaDexPath)?.Dispose();
                }
                //待ち時間を伸ばし接続試験を行う
                Thread.Sleep(SLEEP_TIME);
            }
        }

        /// <summary>
        /// FentaDexとの接続をテストする
        /// </summary>
        /// <returns>接続できる場合 Trueを返し、そうじゃない場合 Falseを返します</returns>
        private bool ConnectTest() {
            bool functionReturnValue = false;
            try {
                // Any failure of the remote call, such as no server listening, counts as not
                // connected.
                functionReturnValue = RemoteObject.ConnectTest();
            } catch (Exception) {
            }
            return functionReturnValue;
        }
    }
}
