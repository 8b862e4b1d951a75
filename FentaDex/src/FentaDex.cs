/*
 * Runs as a hidden, topmost tray form that gets access tokens on request and hands them to other
 * processes through an IPC server object. Requests come from the login menu through a background
 * worker, or from the IPC server's getTokenEvent, and both go through GetTokenByMainThreadInOrder,
 * which takes them one at a time and runs GetToken on the UI thread. GetToken asks TokenMgr for a
 * valid token and writes either the tokens or an error code into the IPC remote object. A one-shot
 * timer, restarted for each newly obtained token, clears _validAccessToken after 50 minutes so the
 * next request is not told the old token is still good.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Timers;
using Newtonsoft.Json.Linq;
using System.Web;
using Microsoft.Win32;

namespace FentaDex
{
    public partial class FentaDex : Form
    {
        #region Display access token management
        /// <summary>
        /// Matches GetToken so it can be passed to Control.Invoke, which returns its bool boxed as
        /// an object.
        /// </summary>
        private delegate bool GetTokenDelegate();

        /// <summary>
        /// Its RemoteObject is shared with the requesting side: ModeBackground and the current
        /// tokens are read from it, and AccessToken, IDToken and ErrorCode are written back as the
        /// result.
        /// </summary>
        private IpcServer ipcServerLocation;

        // 3,000,000 ms = 50 mnutues
        private static System.Timers.Timer tokenLifeTimer = new System.Timers.Timer(ACCESSTOKEN_LIFE_SPAN);
        #endregion
        /// <summary>
        /// Registry key and value name under HKEY_LOCAL_MACHINE from which the browser menu reads
        /// its URL; DEFAULT_SERVER_NAME is used when the read fails or gives an empty string.
        /// </summary>
        private const string DWA_KEY_NAME       = @"SOFTWARE\DRAVONOR\DocuWorks\DocuWorks Service Client";
        private const string AUTHORIZE_SERVERVALUE_NAME = "Server";
        private const string DEFAULT_SERVER_NAME = "https://tracking-service.example/";

        // When this application obtains an access token from an identity server, generally, the access token is beyond its limits of valid time.
        // A period of valid time of the access token is 50 mnutues.
        // In order to recover this issue, this application manages the valid time of the access token by counting 50 minutes.
        // After 50 minutes the access token gets invalid, and then the application deletes the access token and makes a login or refresh of the access token.
        const int ACCESSTOKEN_LIFE_SPAN = 3000000; // 50 minutes (milliseconds)

        /// <summary>
        /// Passed to TokenMgr.GetValidToken as whether the last obtained access token is still
        /// inside its life span; set true only after a new token is obtained, and cleared by the
        /// timer, by a failed request and by Logout.
        /// </summary>
        private bool _validAccessToken = false;

        /// <summary>
        /// The first lock guards writes to _validAccessToken, which the timer makes from a
        /// thread-pool thread; the second lets only one token request run at a time.
        /// </summary>
        private object _lockAccessTokenObject = new object();
        private object _getTokenLockObject = new object();

        /// <summary>
        /// True while a token request or a logout is running, so the context menu can disable both
        /// login and logout meanwhile.
        /// </summary>
        private bool _runningTokenProcess = false;

        /// <summary>
        /// Arguments for SetWindowPos: HWND_TOPMOST puts the window in the topmost band, and the
        /// flags keep its size, position and activation unchanged.
        /// </summary>
        const int HWND_TOPMOST = -1;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;

        #region The constructor, the Load event handler, a method to refresh context menu, context menu opening event handler, 
        public FentaDex()
        {
            InitializeComponent();
            // The form has no taskbar button and starts minimized, so only the tray icon is
            // visible.
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;

            // Create an IPC server and set up its event
            ipcServerLocation = new IpcServer("ipcAuthenticationLocation", "requestToken");
            ipcServerLocation.getTokenEvent += new EventHandler(ipcServer_getTokenEvent);

            // Wires the timer's Elapsed handler but leaves it stopped until the first token is
            // obtained.
            MakeTimer();
        }

        /// <summary>
        /// Enables exactly one of login and logout, depending on whether TokenMgr finds a valid
        /// refresh token.
        /// </summary>
        private void RefreshContextMenu()
        {
            TokenMgr tokenMgr = new TokenMgr(this);
            if (tokenMgr.ExistValidRefreshToken())
            {
                Login_ToolStripMenuItem.Enabled = false;
                Logout_ToolStripMenuItem.Enabled = true;
            }
            else
            {
                Login_ToolStripMenuItem.Enabled = true;
                Logout_ToolStripMenuItem.Enabled = false;
            }
        }

        private void Exit_ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Logger.WriteTraceLog("Exit menu was clicked");

            // close all of windows and threads
            notifyIcon_Authentication.Visible = false;

            Logger.WriteTraceLog("Exit out of the application");
            Application.Exit();
        }

        private void Login_ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Logger.WriteTraceLog("Login menu was clicked");
            Login();
        }

        /// <summary>
        /// The request runs on a worker thread so that waiting for the token lock behind an IPC
        /// request does not block the UI; the completed handler comes back on the UI thread, where
        /// the message can be shown.
        /// </summary>
        private void Login()
        {
            // Background worker
            System.ComponentModel.BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(bwLogin_DoWork);
            bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bwLogin_RunWorkerCompleted);

            if (bw.IsBusy == false)
            {
                bw.RunWorkerAsync();
            }
        }

        private void bwLogin_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            e.Result = GetTokenByMainThreadInOrder();
        }

        private void bwLogin_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // e.Result is the bool returned by GetToken; only success shows a message, and failure
            // is only logged.
            if ((bool)e.Result)
            {
                Logger.WriteTraceLog("Logged in");
                FentaDexMessage.ShowLoginMessage(this);
            }
            else
            {
                Logger.WriteTraceLog("Failed to log in");
            }
        }

        // Logout Menus event. 
        private void Logout_ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Logger.WriteTraceLog("Logout menu was clicked");
            if (Logout())
            {
                Logger.WriteTraceLog("Logged out");
                FentaDexMessage.ShowLogoutMessage(this);
            }
            else
            {
                Logger.WriteTraceLog("Failed to log out");
            }
        }

        // Application Load Event
        private void FentaDex_Load(Object sender, EventArgs e)
        {
            Logger.WriteTraceLog("The application was launched");
            this.Hide();
            // Makes the already hidden form topmost without moving, resizing or activating it.
            NativeMethods.SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOSIZE);
        }
        #endregion

        #region To process the event that the access token has become invalid
        private void MakeTimer()
        {
            // AutoReset false makes the timer fire once per Start, so each new token gets a single
            // 50-minute countdown.
            tokenLifeTimer.AutoReset = false;
            tokenLifeTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedDelTokenEvent);
            tokenLifeTimer.Enabled = false;
        }

        /// <summary>
        /// Raised on a thread-pool thread; it only clears the flag, and the stored tokens stay as
        /// they are.
        /// </summary>
        private void OnTimedDelTokenEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            ValidateAccessToken(false);

            Logger.WriteTraceLog("An access token was invalid");
        }

        private void ValidateAccessToken(bool valid)
        {
            lock (_lockAccessTokenObject)
            {
                _validAccessToken = valid;
            }
        }
        #endregion

        #region Activating the login process
        /// <summary>
        /// Three outcomes: LOCAL_TOKEN_OK leaves the IPC object and timer as they are;
        /// LOCAL_TOKEN_CHANGED publishes the new tokens, restarts the timer and sets the flag; any
        /// other code publishes empty tokens with the error code and clears the flag. Example: a
        /// token obtained at minute 0 is asked for at minute 30 with true, but at minute 51 the
        /// timer has fired and false is passed.
        /// </summary>
        private bool GetToken()
        {
            bool ret = false;

            // Get a token
            TokenMgr tokenMgr = new TokenMgr(this, ipcServerLocation.RemoteObject.AccessToken, 
                                                    ipcServerLocation.RemoteObject.IDToken);
            // The background mode comes from the requesting side through the remote object,
            // together with the access and ID tokens passed to the TokenMgr constructor.
            int retGetToken = tokenMgr.GetValidToken(ipcServerLocation.RemoteObject.ModeBackground, _validAccessToken);

            if (retGetToken == (int)ErrorJudge.GETTOKEN_ERROR_CODE.LOCAL_TOKEN_OK)
            {
                Logger.WriteTraceLog("An valid access token was existed");
                ret = true;
            }
            else if (retGetToken == (int)ErrorJudge.GETTOKEN_ERROR_CODE.LOCAL_TOKEN_CHANGED)
            {
                SetTokenForIpc(tokenMgr, true);

                // Timer start for the valid time of the access token. Stop first, because Start
                // does not restart a countdown that is still running.
                tokenLifeTimer.Stop();
                tokenLifeTimer.Start();
                Logger.WriteTraceLog("The timer was set to delete an access token");
                ValidateAccessToken(true);
                ret = true;
            }
            else
            {
                SetTokenForIpc(tokenMgr, false);
                ValidateAccessToken(false);
            }
            return ret;
        }

        private void ipcServer_getTokenEvent(object sender, EventArgs e)
        {
            // The result is dropped here because the requesting side reads the outcome from the
            // remote object.
            GetTokenByMainThreadInOrder();
        }

        // Invoke is a synchronous call; BeginInvoke is an asynchronous call.
        private bool GetTokenByMainThreadInOrder()
        {
            bool ret = false;

            // Invoke runs GetToken on the UI thread and blocks until it returns, so the lock holds
            // for the whole request and a second caller waits for the first to finish.
            lock (_getTokenLockObject)
            {
                // Set inside the lock so the context menu shows login and logout disabled for as
                // long as the request runs.
                _runningTokenProcess = true;
                ret = (bool)this.Invoke(new GetTokenDelegate(GetToken));
                _runningTokenProcess = false;
            }

            return ret;
        }

        /// <summary>
        /// On success, copies TokenMgr's tokens and the NORMAL code into the remote object;
        /// otherwise empties both tokens and copies TokenMgr's own error code.
        /// </summary>
        private void SetTokenForIpc(TokenMgr tokenMgr, bool aquiredToken)
        {
            if (aquiredToken == true)
            {
                ipcServerLocation.RemoteObject.AccessToken = tokenMgr.AccessToken;
                ipcServerLocation.RemoteObject.IDToken = tokenMgr.IDToken;
                ipcServerLocation.RemoteObject.ErrorCode = (long)ErrorJudge.ERROR_CODE.NORMAL;
                Logger.WriteTraceLog("An access token was gotten");
            }
            else
            {
                ipcServerLocation.RemoteObject.AccessToken = string.Empty;
                ipcServerLocation.RemoteObject.IDToken = string.Empty;
                ipcServerLocation.RemoteObject.ErrorCode = tokenMgr.ErrorJudge.ErrorCode.ErrorCode;
                Logger.WriteTraceLog("Failed to get an access token");
            }
        }

        #endregion

        #region The logout process
        // Logout process
        private bool Logout()
        {
            _runningTokenProcess = true;

            // Destroys the stored tokens, clears the tokens in the remote object, and stops the
            // timer so it cannot fire for a token that no longer exists.
            TokenMgr tokenMgr = new TokenMgr(this);
            tokenMgr.DestroyToken();

            SetTokenForIpc(tokenMgr, false);

            tokenLifeTimer.Stop();
            ValidateAccessToken(false);
            _runningTokenProcess = false;

            return true;
        }
        #endregion

        #region A context menu event is added (the Access to DocuWorks Services event handler)
        // To open 'File Tracking Service' of DocuWorks services by the browser
        private void Browser_ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string url = string.Empty;

            try
            {
                // A failed read and an empty value both fall back to the default server address.
                if (!RegistryGetSet.ReadKeyDataStringLocalMachine(DWA_KEY_NAME, AUTHORIZE_SERVERVALUE_NAME, ref url) || string.IsNullOrEmpty(url))
                {
                    url = DEFAULT_SERVER_NAME;
                }
                // Starting a URL opens it in the default browser; any exception, such as an
                // invalid address, is logged and the menu stays usable.
                System.Diagnostics.Process.Start(url);
                Logger.WriteTraceLog("Web UI was accessed by the browser");
            }
            catch (Exception ex)
            {
                Logger.WriteErrorLog(ex, null, null, new object[] { sender, e });
            }
        }
        #endregion

        #region A task tray event of a context menu (the opening event handler)

        private void contextMenuStrip_Authentication_Opening(object sender, CancelEventArgs e)
        {
            // The message box is to show a top.
            NativeMethods.EnumWindows(EnumWindowProc, 0);
            Logger.WriteTraceLog("The context menu was opening");
            // While a token process runs, both items are disabled rather than leaving login
            // enabled while a login is under way.
            if (_runningTokenProcess)
            {
                DisableLoginLogoutContextMenu();
            }
            else
            {
                RefreshContextMenu();
            }
        }

        private void DisableLoginLogoutContextMenu()
        {
            Logger.WriteTraceLog("The login menu and logout menu were to disable");
            Login_ToolStripMenuItem.Enabled = false;
            Logout_ToolStripMenuItem.Enabled = false;
        }

        // Bring the our owner window of a message box in the foreground.
        private bool EnumWindowProc(IntPtr windowHandle, IntPtr lParam)
        {
            // Brings forward each top-level window whose parent or owner is this form, such as an
            // owned message box; returning true keeps the enumeration going over all windows.
            if (NativeMethods.GetParent(windowHandle) == this.Handle)
            {
                NativeMethods.SetForegroundWindow(windowHandle);
            }
            return true;
        }
        #endregion

    }
}
