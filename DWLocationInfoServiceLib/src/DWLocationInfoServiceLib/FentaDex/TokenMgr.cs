using FentaDex;
using DWLocationInfoServiceLib.DataStruct;
using DWLocationInfoServiceLib.Utility;
using System;
using System.Threading;

namespace DWLocationInfoServiceLib.FentaDex
{
    /// <summary>
    /// Process-wide singleton that fetches an access token from the sign-in helper over IPC. Calls
    /// are serialized by a lock.
    /// </summary>
    internal class TokenMgr
    {
        private static IpcClient ipcClient = new IpcClient();
        public delegate void AsyncEventHandler();
        private AsyncEventHandler _getTokenIdTask;
        private IAsyncResult _getTokenIdResult;
        private string _tmpTokenId = string.Empty;
        /// <summary>
        /// Callers share one background fetch, and each caller waits on it in turn.
        /// </summary>
        private object _getTokenLockObj = new object();

        // ErrorCode
        private const int NO_ERROR = 0;
        private int _convertedError;

        public static readonly TokenMgr Instance = new TokenMgr();

        private TokenMgr()
        {
            _getTokenIdTask = new AsyncEventHandler(this.RequestTokenFromFentaDex);
        }

        private void RequestTokenFromFentaDex()
        {
            try
            {
                _convertedError = NO_ERROR;

                // Wake up FentaDex OR Confirm existence
                ipcClient.ConfirmAndWakeupFentaDexProcess();

                // run datatranceFromClient (1)
                ipcClient.DataTranceFromClient(false);

                // Interpreting datatranceFromAuthMgr
                _tmpTokenId = ipcClient.RemoteObject.AccessToken;

                if (ipcClient.RemoteObject.ErrorCode != NO_ERROR)
                {
                    _convertedError = ConstData.ERROR_CL_FENTADEX_INTERNAL;
                }
            }
            catch (Exception)
            {
                _convertedError = ConstData.ERROR_CL_FENTADEX_DISCONNECT;
            }
        }
        
        public string GetTokenId(HttpHelper request)
        {
            lock (_getTokenLockObj)
            {
                try
                {
                    // A new fetch starts only when none is running or the previous one has
                    // finished.
                    if (_getTokenIdResult == null || _getTokenIdResult.IsCompleted)
                    {
                        _getTokenIdResult = _getTokenIdTask.BeginInvoke(null, null);
                    }

                    // A caller abort ends the wait but leaves the fetch running. The next call
                    // then reuses _getTokenIdResult if it has not completed yet.
                    while (!request.isAbortRequest())
                    {
                        if (_getTokenIdResult.IsCompleted)
                        {
                            // TokenMgrのスレッドが終了する前にErrorCodeを取得し終えるのを防ぐ
                            Thread.Sleep(3);
                            _getTokenIdResult = null;
                            return _tmpTokenId;
                        }

                        Thread.Sleep(10);
                    }
                    
                    // After an abort the finally block below throws nothing, so the caller gets
                    // this empty token.
                    return string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
                finally
                {
                    // _convertedError is written by the fetch thread without synchronization, so it
                    // is read only when the wait was not aborted, that is after the fetch finished.
                    if (!request.isAbortRequest() && _convertedError != NO_ERROR)
                    {
                        UtilityHelper.ThrowErrorException(_convertedError);
                    }

                    if (!request.isAbortRequest() && string.IsNullOrEmpty(_tmpTokenId))
                    {
                        UtilityHelper.ThrowErrorException(ConstData.ERROR_CL_FENTADEX_INTERNAL);
                    }
                }
            }
        }
    }
}
