/*
 * Publishes one IpcRemoteObject on a per-user .NET Remoting IPC channel and turns its OnTrance
 * event into getTokenEvent for code in this process. The constructor first registers the channel.
 * In every case it then creates the object, hooks its event and marshals it under tokenName, so a
 * caller that invokes DataTrance ends up in RemoteObject_OnTrance.
 */
using System;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace FentaDex
{
    /// <summary>
    /// IPCサーバー関連処理
    /// </summary>
    class IpcServer
    {
        private IpcRemoteObject _RemoteObject;

        public event EventHandler getTokenEvent;


        /// <summary>
        /// Remoteインスタンスプロパティ
        /// </summary>
        public IpcRemoteObject RemoteObject
        {
            get { return _RemoteObject; }
            set { _RemoteObject = value; }
        }

        /// <summary>
        /// 引数付きコンストラクター
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="tokenName"></param>
        public IpcServer(string hostName, string tokenName)
        {
            try
            {
                //SIDを含めたチャンネル名を作る
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                IDictionary properties = new Hashtable();
                // Appending the user's SID string gives each Windows user a separate port, so
                // instances run by different users do not share one name.
                properties["portName"] = hostName + identity.User.ToString();
                //接続を許可するのは現在のユーザーのみ
                properties["authorizedGroup"] = identity.Name;
                IpcServerChannel serverChannel = new IpcServerChannel(properties, null);
                // The true argument asks the channel to enforce security on its connections.
                ChannelServices.RegisterChannel(serverChannel, true);
                
            }
            catch (RemotingException)
            {

                //接続失敗時や既にIPC通信中の場合はExceptionが発生する為、処理なし
            }
            catch(Exception ex)
            {
                Logger.WriteErrorLog(ex, null, null, hostName, tokenName);
            }
            finally
            {
                // Runs even when registration threw, so RemoteObject is set once the constructor
                // returns.
                RemoteObject = new IpcRemoteObject();
                RemoteObject.OnTrance += new IpcRemoteObject.CallEventHandler(RemoteObject_OnTrance);
                // Published under tokenName as its URI; clients reach this same instance by
                // reference.
                RemotingServices.Marshal(RemoteObject, tokenName, typeof(IpcRemoteObject));
            }
        }

        void RemoteObject_OnTrance(object sender, EventArgs e)
        {
            Logger.WriteTraceLog("Data transfer was started");
            
            //データ転送開始
            if (getTokenEvent != null)
            {
                // Passes null as the EventArgs; the subscriber runs before the completion trace is
                // written.
                getTokenEvent(this, null);
                Logger.WriteTraceLog("Data transfer was completed");
            }
            else
            {
                // Without a subscriber the request is only logged; the remote caller still returns
                // normally.
                Logger.WriteTraceLog("Data transfer was failed");
            }
        }
    }
}
