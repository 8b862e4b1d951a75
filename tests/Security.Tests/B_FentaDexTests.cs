/*
 * Drives FentaDex's main form inside the test process through UiHarness, reaching private
 * handlers, fields and timers by name through Env. It covers the tray menu, sign-in and sign-out,
 * encrypted token storage, refresh timing, log levels, proxy use and error messages. Work runs on
 * the UI thread through _ui.Ui. A message box is caught by reading BoxCount before an action and
 * then waiting for the next box with WaitBox. The form and the token file persist across tests, so
 * LogIn and LogOut first bring the token state to a known point. Tests that change the server URL,
 * registry keys or harness hooks undo this in finally.
 */
extern alias app;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using app::FentaDex;
using app::FentaDex.Properties;
using FentaDexForm = app::FentaDex.FentaDex;

namespace Security.Tests
{
    /// <summary>FentaDex's jobs, with its main form running as Program starts it.</summary>
    public class B_FentaDexTests
    {
        /// <summary>
        /// Taken from TokenMgr's private static field, so the tests read and write the same INI
        /// file as the application.
        /// </summary>
        private static readonly string TokenPath = Env.Get<string>(typeof(TokenMgr), "_localTokenPath");
        /// <summary>
        /// One harness shared by every test, holding the running form.
        /// </summary>
        private readonly UiHarness _ui = UiHarness.Instance;

        private FentaDexForm Form
        {
            get { return _ui.Form; }
        }

        /// <summary>
        /// The remote object behind the form's IPC server: the values an IPC client would receive.
        /// </summary>
        private IpcRemoteObject Remote
        {
            get { return Env.Get<IpcServer>(Form, "ipcServerLocation").RemoteObject; }
        }

        /// <summary>
        /// Raises the menu's Opening handler on the UI thread and returns the enabled state of the
        /// Login and Logout items, in that order.
        /// </summary>
        private bool[] OpenMenu()
        {
            return _ui.Ui(() =>
            {
                Env.Call(Form, "contextMenuStrip_Authentication_Opening", null, new CancelEventArgs());
                return new[] { Env.Get<ToolStripMenuItem>(Form, "Login_ToolStripMenuItem").Enabled, Env.Get<ToolStripMenuItem>(Form, "Logout_ToolStripMenuItem").Enabled };
            });
        }

        /// <summary>
        /// Takes a handler method name, not an item name, and calls it with a null sender.
        /// </summary>
        private void Click(string menuItem)
        {
            _ui.Ui(() => Env.Call(Form, menuItem, null, EventArgs.Empty));
        }

        /// <summary>
        /// Signs in through the menu only when no valid refresh token is stored, and then expects
        /// the logged-in message box.
        /// </summary>
        private void LogIn()
        {
            Env.SetServer(Env.ServerUrl);
            if (!_ui.Ui(() => new TokenMgr(Form).ExistValidRefreshToken()))
            {
                int seen = _ui.BoxCount;
                Click("Login_ToolStripMenuItem_Click");
                Assert.Equal(Resources.LOGINED_INFO, _ui.WaitBox(seen));
            }
        }

        private void LogOut()
        {
            _ui.Ui(() => new TokenMgr(Form).DestroyToken());
        }

        /// <summary>
        /// Writes a token file in the application's format. Both values are encrypted with the
        /// user's SID string as the password, and the save date is stored as DateTime.ToBinary of
        /// the UTC time. Tests use this to plant expired tokens or placeholder tokens.
        /// </summary>
        private static void WriteToken(string refreshToken, DateTime saveDate)
        {
            string password = WindowsIdentity.GetCurrent().User.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath));
            IniFileHandler.WriteIniString("RefreshToken", "TokenValue", Cryptography.EncryptString(refreshToken, password), TokenPath);
            IniFileHandler.WriteIniString("RefreshToken", "SaveDate", Cryptography.EncryptString(saveDate.ToUniversalTime().ToBinary().ToString(), password), TokenPath);
        }

        [Fact]
        public void MainFormIsHiddenWithTrayIconMenuAndIpcServer()
        {
            Assert.False(Form.ShowInTaskbar);
            NotifyIcon icon = Env.Get<NotifyIcon>(Form, "notifyIcon_Authentication");
            Assert.True(icon.Visible);
            // The tray menu is expected to hold four items.
            Assert.Equal(4, icon.ContextMenuStrip.Items.Count);
            Assert.True(Remote.ConnectTest());
        }

        [Fact]
        public void MenuOffersLoginOrLogoutByStoredTokenAndNeitherWhileRunning()
        {
            LogOut();
            Assert.Equal(new[] { true, false }, OpenMenu());
            LogIn();
            Assert.Equal(new[] { false, true }, OpenMenu());
            // Forces the running-token flag that disables both items; the finally block clears it
            // so later menu checks are unaffected.
            Env.Set(Form, "_runningTokenProcess", true);
            try
            {
                Assert.Equal(new[] { false, false }, OpenMenu());
            }
            finally
            {
                Env.Set(Form, "_runningTokenProcess", false);
            }
        }

        [Fact]
        public void LoginSignsInThroughTheBrowserAndStoresTheTokenEncrypted()
        {
            LogOut();
            LogIn();
            string stored = IniFileHandler.ReadIniString("RefreshToken", "TokenValue", string.Empty, TokenPath);
            Assert.NotEqual(string.Empty, stored);
            string token = _ui.Ui(() => new TokenMgr(Form).RefreshToken);
            string sid = WindowsIdentity.GetCurrent().User.ToString();
            Assert.Equal(token, Cryptography.DecryptString(stored, sid));
            // The stored text must differ from the token, so the file never holds it in plain
            // text.
            Assert.NotEqual(stored, token);
            // the key comes from the user's logon credentials, not from the SID alone
            byte[] protectedToken = Convert.FromBase64String(stored);
            // Decoding the stored Base64 with DPAPI in CurrentUser scope, with the SID bytes as
            // extra entropy, must give the token back.
            Assert.Equal(token, Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedToken, Encoding.UTF8.GetBytes(sid), DataProtectionScope.CurrentUser)));
        }

        [Fact]
        public void LoginFailureShowsTheMessageForItsErrorCode()
        {
            // A freshly dated placeholder token and an unreachable server make the login fail
            // while connecting, not by cancelling.
            WriteToken("refresh", DateTime.Now);
            Env.SetServer(Env.DeadUrl());
            try
            {
                int seen = _ui.BoxCount;
                Click("Login_ToolStripMenuItem_Click");
                // The message is the SERVER_DISCONNECT_ERROR text filled with the code's
                // hexadecimal form, and the same code is published over IPC.
                Assert.Equal(string.Format(Resources.SERVER_DISCONNECT_ERROR, "8007D002"), _ui.WaitBox(seen));
                Assert.Equal(AuthenticateErrorCode.ERROR_CONNECT_FAILURE, Remote.ErrorCode);
            }
            finally
            {
                Env.SetServer(Env.ServerUrl);
                // Removes the planted token so it cannot count as a valid login in later tests.
                LogOut();
            }
        }

        [Fact]
        public void LogoutDeletesTheTokenClearsIpcAndStopsTheTimer()
        {
            LogIn();
            // GetToken publishes the access token on the remote object, so logout can be checked
            // for clearing it.
            _ui.Ui(() => Env.Call(Form, "GetToken"));
            Assert.NotEqual(string.Empty, Remote.AccessToken);
            int seen = _ui.BoxCount;
            Click("Logout_ToolStripMenuItem_Click");
            Assert.Equal(Resources.LOGOUTED_INFO, _ui.WaitBox(seen));
            Assert.False(File.Exists(TokenPath));
            Assert.Equal(string.Empty, Remote.AccessToken);
            // The refresh timer is a static field, read through the form's type rather than the
            // instance.
            Assert.False(Env.Get<System.Timers.Timer>(typeof(FentaDexForm), "tokenLifeTimer").Enabled);
        }

        [Fact]
        public void BrowserMenuOpensTheServerValue()
        {
            HttpListener page = new HttpListener();
            string url = Env.DeadUrl();
            page.Prefixes.Add(url);
            page.Start();
            try
            {
                Env.SetServer(url);
                // The wait for a request starts before the click, so an early browser request is
                // not missed.
                var request = page.GetContextAsync();
                Click("Browser_ToolStripMenuItem_Click");
                Assert.True(request.Wait(30000));
                // The browser is expected to open the server URL's root path.
                Assert.Equal("/", request.Result.Request.Url.AbsolutePath);
                request.Result.Response.Close();
            }
            finally
            {
                page.Close();
                Env.SetServer(Env.ServerUrl);
            }
        }

        [Fact]
        public void TokenIsRefreshedOnlyAfterTheFiftyMinuteTimer()
        {
            LogIn();
            System.Timers.Timer timer = Env.Get<System.Timers.Timer>(typeof(FentaDexForm), "tokenLifeTimer");
            // 3000000 ms is 50 minutes between refreshes.
            Assert.Equal(3000000, timer.Interval);
            _ui.Ui(() => Env.Call(Form, "GetToken"));
            string first = Remote.AccessToken;
            Assert.True(timer.Enabled);
            // While the timer runs, a second GetToken must hand out the same access token.
            _ui.Ui(() => Env.Call(Form, "GetToken"));
            Assert.Equal(first, Remote.AccessToken);
            // Calls the timer's elapsed handler directly instead of waiting 50 minutes; the next
            // GetToken must then fetch a new, non-empty token.
            Env.Call(Form, "OnTimedDelTokenEvent", null, null);
            _ui.Ui(() => Env.Call(Form, "GetToken"));
            Assert.NotEqual(first, Remote.AccessToken);
            Assert.NotEqual(string.Empty, Remote.AccessToken);
        }

        [Fact]
        public void LogModeFromCurrentUserOverridesLocalMachine()
        {
            string log = Env.TraceLog();
            // A per-run marker, so lines left in the log by earlier runs cannot satisfy the
            // checks.
            string run = Guid.NewGuid().ToString("N");
            Func<string, bool> written = text => File.Exists(log) && File.ReadAllText(log).Contains(text + run);
            try
            {
                // Case by case: HKCU 0 over HKLM 3 writes nothing; with HKCU deleted, HKLM 3
                // writes the trace line; HKLM 1 drops trace lines but still writes the error.
                Env.SetValue(Registry.LocalMachine, Env.LogModeKey, "LogMode", 3);
                Env.SetValue(Registry.CurrentUser, Env.LogModeKey, "LogMode", 0);
                Logger.WriteTraceLog("user says none" + run);
                Registry.CurrentUser.DeleteSubKey(Env.LogModeKey);
                Logger.WriteTraceLog("machine says trace" + run);
                Env.SetValue(Registry.LocalMachine, Env.LogModeKey, "LogMode", 1);
                Logger.WriteTraceLog("machine says errors only" + run);
                Logger.WriteErrorLog(new WebException("unreachable" + run), AuthenticateErrorCode.ERROR_CONNECT_FAILURE, false);
                Assert.False(written("user says none"));
                Assert.True(written("machine says trace"));
                Assert.False(written("machine says errors only"));
                Assert.True(written("unreachable"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(Env.LogModeKey, false);
                Registry.CurrentUser.DeleteSubKey(Env.LogModeKey, false);
            }
        }

        [Fact]
        public void SignInRequestsGoThroughAValidProxy()
        {
            int port;
            // The proxy answers one request with this token JSON; requestLine returns the request
            // line it received.
            Func<string> requestLine = Env.OneShotProxy(out port, "{\"access_token\":\"a\",\"id_token\":\"i\",\"refresh_token\":\"r2\"}");
            Env.SetProxy(1, port, "user");
            // the proxy is bypassed for local addresses, so the server is named
            Env.SetServer(Env.RemoteUrl);
            try
            {
                ProxySetting proxy = new ProxySetting();
                Assert.True(proxy.IsValidProxySetting);
                // The proxy URL is built from the loopback address and the port taken from the
                // registry.
                Assert.Equal("http://127.0.0.1:" + port, proxy.ProxyURLString);
                AuthenticationSSO sso = new AuthenticationSSO("r1", string.Empty, string.Empty);
                Assert.True(sso.AuthenticateSSOServer());
                Assert.Equal("r2", sso.RefreshToken);
                // A request sent through an HTTP proxy carries the absolute URL, so this shows the
                // token request went through the proxy.
                Assert.StartsWith("POST " + Env.RemoteUrl + "oauth2/token", requestLine());
                Env.SetProxy(0, port, "user");
                // A use flag of 0 makes the setting invalid even with a port and user present.
                Assert.False(new ProxySetting().IsValidProxySetting);
                // a proxy without authentication is used too
                Env.SetProxy(1, port, string.Empty);
                Assert.True(new ProxySetting().IsValidProxySetting);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Env.ProxyKey, false);
                Env.SetServer(Env.ServerUrl);
            }
        }

        [Fact]
        public void ConvertErrorCodeAndTheMessageOfEachCodeFamily()
        {
            AuthenticateErrorMessageMgr manager = new AuthenticateErrorMessageMgr(null);
            // Traced: 200 is not an error status and maps to UNEXPECTED_ERROR; 404 has its own
            // constant; 450 maps to the HTTP offset plus 450; 600 comes back unchanged.
            Assert.Equal(AuthenticateErrorCode.UNEXPECTED_ERROR, manager.ConvertErrorCode(200));
            Assert.Equal(AuthenticateErrorCode.PROTOCOL_ERROR_404, manager.ConvertErrorCode(404));
            Assert.Equal(AuthenticateErrorCode.OFFSET_AUTHENTICATE_HTTP_ERROR + 450, manager.ConvertErrorCode(450));
            Assert.Equal(600, manager.ConvertErrorCode(600));

            Func<long, string> message = code =>
            {
                int seen = _ui.BoxCount;
                _ui.Ui(() =>
                {
                    manager.ErrorCode.ErrorCode = code;
                    manager.ShowErrorMessage();
                });
                // Returns null when no new box was counted after the call, as the cancel and
                // no-error codes expect.
                return _ui.BoxCount > seen ? _ui.WaitBox(seen) : null;
            };
            Assert.Equal(string.Format(Resources.AUTHENTICATE_HTTP_ERROR_4XX, "8007D194"), message(AuthenticateErrorCode.PROTOCOL_ERROR_404));
            Assert.Equal(string.Format(Resources.AUTHENTICATE_HTTP_ERROR_5XX, "8007D1F7"), message(AuthenticateErrorCode.PROTOCOL_ERROR_503));
            Assert.Equal(string.Format(Resources.AUTHENTICATE_HTTP_ERROR_TIMEOUT, "8007D00E"), message(AuthenticateErrorCode.ERROR_TIMEOUT));
            Assert.Equal(string.Format(Resources.SERVER_DISCONNECT_ERROR, "800C0005"), message(AuthenticateErrorCode.INET_E_RESOURCE_NOT_FOUND));
            Assert.Equal(string.Format(Resources.OTHER_ERROR, "8007D1C2"), message(AuthenticateErrorCode.OFFSET_AUTHENTICATE_HTTP_ERROR + 450));
            Assert.Equal(string.Format(Resources.OTHER_ERROR, "8007CFFF"), message(AuthenticateErrorCode.UNEXPECTED_ERROR));
            Assert.Null(message(AuthenticateErrorCode.AUTHENTICATION_CANCEL));
            Assert.Null(message(AuthenticateErrorCode.AUTHENTICATE_ERROR_NOERROR));
        }

        [Fact]
        public void GetValidTokenBranches()
        {
            Env.SetServer(Env.ServerUrl);
            LogOut();
            // no token file: nothing to refresh, and no sign-in window in the background
            Assert.Equal(TokenMgr.INVALID_TOKEN, _ui.Ui(() => new TokenMgr(Form).GetValidToken(true, false)));
            // a refresh token saved over a day ago is not used
            WriteToken("old", DateTime.Now.AddDays(-2));
            // A save date two days back is older than one day, so the token is rejected.
            Assert.False(_ui.Ui(() => new TokenMgr(Form).ExistValidRefreshToken()));

            LogIn();
            // a valid refresh token and no access token: refreshed
            TokenMgr refreshed = _ui.Ui(() => new TokenMgr(Form));
            // No access token yet, so the call must refresh and report AQUIRED_TOKEN.
            Assert.Equal(TokenMgr.AQUIRED_TOKEN, _ui.Ui(() => refreshed.GetValidToken(true, true)));
            Assert.NotEqual(string.Empty, refreshed.AccessToken);
            // an access token still marked valid is handed out as it is; one marked invalid is refreshed
            TokenMgr current = _ui.Ui(() => new TokenMgr(Form, refreshed.AccessToken, refreshed.IDToken));
            Assert.Equal(TokenMgr.EXIST_VALID_TOKEN, _ui.Ui(() => current.GetValidToken(true, true)));
            Assert.Equal(refreshed.AccessToken, current.AccessToken);
            Assert.Equal(TokenMgr.AQUIRED_TOKEN, _ui.Ui(() => current.GetValidToken(true, false)));
            Assert.NotEqual(refreshed.AccessToken, current.AccessToken);
        }

        [Fact]
        public void SignInErrorCodes()
        {
            // an unknown refresh token: invalid_grant
            AuthenticationSSO sso = new AuthenticationSSO("unknown", string.Empty, string.Empty);
            Assert.False(sso.AuthenticateSSOServer());
            // The test server rejects an unknown refresh token as invalid_grant, which must map to
            // AUTHENTICATION_ERROR.
            Assert.Equal(AuthenticateErrorCode.AUTHENTICATION_ERROR, sso.ErrorCode.ErrorCode);
            // no refresh token: code 0, left to the sign-in with UI
            sso = new AuthenticationSSO(string.Empty, string.Empty, string.Empty);
            Assert.False(sso.AuthenticateSSOServer());
            Assert.Equal(0, sso.ErrorCode.ErrorCode);

            Env.SetServer(Env.DeadUrl());
            try
            {
                sso = new AuthenticationSSO("any", string.Empty, string.Empty);
                Assert.False(sso.AuthenticateSSOServer());
                Assert.Equal(AuthenticateErrorCode.ERROR_CONNECT_FAILURE, sso.ErrorCode.ErrorCode);
                // the progress dialog cancelled, then timed out, while the browser never reaches a server
                _ui.OnProgress = form => ((Button)form.CancelButton).PerformClick();
                Assert.False(_ui.Ui(() => sso.AuthenticateSSOWithUI()));
                Assert.Equal(AuthenticateErrorCode.AUTHENTICATION_CANCEL, sso.ErrorCode.ErrorCode);
                // Closing the dialog with true instead must give ERROR_TIMEOUT.
                _ui.OnProgress = form => ((AuthProgressBar)form).CloseAuthProgress(true);
                Assert.False(_ui.Ui(() => sso.AuthenticateSSOWithUI()));
                Assert.Equal(AuthenticateErrorCode.ERROR_TIMEOUT, sso.ErrorCode.ErrorCode);
            }
            finally
            {
                _ui.OnProgress = null;
                Env.SetServer(Env.ServerUrl);
            }
        }
    }
}
