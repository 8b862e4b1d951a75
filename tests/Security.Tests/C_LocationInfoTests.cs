/*
 * Calls the location-info library the way its COM host does. It checks tenant listing, instance
 * registration and daily renewal, registering and searching document locations, cancelling, proxy
 * routing, request signing, the mapping of server codes to HRESULTs, timeout bounds and parsing of
 * tenant responses. GetTenantList registers an instance in the user's registry before other calls,
 * so Log runs it first. Failures reach the caller as COMException, and HResult turns the error
 * code into an unsigned value to compare with hexadecimal constants. Test data uses fresh GUID
 * identifiers, so results from earlier runs do not mix in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using DWLocationInfoServiceLib;
using DWLocationInfoServiceLib.DataStruct;
using DWLocationInfoServiceLib.Utility;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>The library's jobs as a COM host calls them, with its token from FentaDex over IPC.</summary>
    public class C_LocationInfoTests
    {
        /// <summary>
        /// Per-user registry key holding the instance id, its key and the date of the last
        /// registration (CurrentTime).
        /// </summary>
        private const string InstanceKey = @"Software\DRAVONOR\DocuWorks\DocuWorks Service Client\Instance";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts pointed at the normal
        /// server.
        /// </summary>
        public C_LocationInfoTests()
        {
            Env.SetServer(Env.ServerUrl);
        }

        /// <summary>The log service, after the tenant list has stored an instance as the host's first call does.</summary>
        private static ILocationInfoLogService Log()
        {
            // The tenant list is discarded; only the registration it causes is needed.
            TenantItem[] tenants;
            new LocationInfoEntryServiceImp().GetTenantList(out tenants);
            return new LocationInfoLogServiceImp();
        }

        /// <summary>
        /// Builds a one-page document whose generation id is the document id plus "-g" and whose
        /// tray name is "tray " plus the tray id, as the searches below expect.
        /// </summary>
        private static RegisterData Document(string trayId, string documentId, string date)
        {
            return new RegisterData
            {
                documentID = documentId, generationID = documentId + "-g", parentID = string.Empty, documentName = documentId + ".xdw",
                pageCount = 1, operationDate = date, operationType = 1, trayID = trayId, trayName = "tray " + trayId,
                trayUri = string.Empty, pluginID = string.Empty, documentStatus = "0",
            };
        }

        /// <summary>
        /// Searches all users' entries from index 0; maxCount limits the page size.
        /// </summary>
        private static SearchTrayConditionInfo Tray(string trayId, int maxCount)
        {
            return new SearchTrayConditionInfo
            {
                trayID = trayId, userType = ConstData.USERTYPE_ALL, searchType = ConstData.SEARCHTYPE_LAST,
                dateFrom = string.Empty, dateTo = string.Empty, startIndex = 0, maxCount = maxCount,
            };
        }

        /// <summary>
        /// The unchecked cast turns negative int error codes into uint, so for example 0x80040010
        /// can be compared directly.
        /// </summary>
        private static uint HResult(Action action)
        {
            return unchecked((uint)Assert.Throws<COMException>(action).ErrorCode);
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void GetTenantListRegistersAnInstanceAndListsTheTenants()
        {
            // Clears the stored instance first, so this call must register a new one.
            UtilityHelper.CleanInstanceInfo();
            TenantItem[] tenants;
            new LocationInfoEntryServiceImp().GetTenantList(out tenants);
            Assert.Equal(new[] { 1, 2 }, tenants.Select(t => t.tenantID));
            Assert.Equal(new[] { "本社", "営業部" }, tenants.Select(t => t.tenantName));
            Assert.True(UtilityHelper.CheckSecurityKeyExist());
            // An instance registered just now is not due for renewal.
            Assert.False(UtilityHelper.CheckAfterFourHourAM());
        }

        [Fact]
        public void CancelAbortsTheRunningRequestAndLeavesTheListNull()
        {
            LocationInfoEntryServiceImp entry = new LocationInfoEntryServiceImp();
            TenantItem[] tenants;
            // The first call registers the instance and obtains a token, so the timed call below
            // is only the tenant request.
            entry.GetTenantList(out tenants);
            Task<TenantItem[]> running = Task.Run(() =>
            {
                entry.GetTenantList(out tenants);
                return tenants;
            });
            // Gives the request 300 ms to start before Cancel.
            System.Threading.Thread.Sleep(300);
            entry.Cancel();
            Assert.Null(running.Result);
        }

        [Fact]
        public void CancelDuringRegistrationStoresNothingAndLeavesTheListNull()
        {
            LocationInfoEntryServiceImp entry = new LocationInfoEntryServiceImp();
            TenantItem[] tenants;
            // FentaDex holds a valid token afterwards, so only the registration meets the silent server
            entry.GetTenantList(out tenants);
            UtilityHelper.CleanInstanceInfo();
            // Port 0 lets the OS choose a free port; the listener accepts the connection but never
            // replies, which keeps the registration waiting.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Env.SetServer("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
                Task<TenantItem[]> running = Task.Run(() =>
                {
                    entry.GetTenantList(out tenants);
                    return tenants;
                });
                Assert.True(silent.AcceptTcpClientAsync().Wait(TimeSpan.FromSeconds(30)), "api/applyInstance was not requested");
                entry.Cancel();
                Assert.Null(running.Result);
                // A cancelled registration must leave no instance key behind.
                Assert.False(UtilityHelper.CheckSecurityKeyExist());
            }
            finally
            {
                silent.Stop();
                Env.SetServer(Env.ServerUrl);
            }
        }

        [Fact]
        public void RegisterStoresTheLocationAndAnUnknownTenantIsRefused()
        {
            ILocationInfoLogService log = Log();
            string documentId = NewId();
            log.RegisterLocationInfoData("1", Document("T", documentId, "2026-01-01T00:00:00Z"));
            SearchDocumentResultItem[] history;
            log.SearchLocationInfoDataForDocument("1", documentId, out history);
            Assert.Equal("tray T", Assert.Single(history).trayName);
            // Tenant 99 does not exist on the server and must raise ERROR_TENANT_NOT_FOUND.
            Assert.Equal(unchecked((uint)ConstData.ERROR_TENANT_NOT_FOUND), HResult(() => log.RegisterLocationInfoData("99", Document("T", documentId, "2026-01-01T00:00:00Z"))));
        }

        [Fact]
        public void TraySearchReturnsItsDocumentsPaged()
        {
            ILocationInfoLogService log = Log();
            string trayId = NewId();
            log.RegisterLocationInfoData("1", Document(trayId, "first" + trayId, "2026-01-01T00:00:00Z"));
            log.RegisterLocationInfoData("1", Document(trayId, "second" + trayId, "2026-01-02T00:00:00Z"));
            int total;
            bool limited;
            SearchTrayResultItem[] items;
            log.SearchLocationInfoDataForTray("1", Tray(trayId, 100), out total, out limited, out items);
            Assert.Equal(2, total);
            Assert.False(limited);
            // The tray search lists newest first: the 2 January document before the 1 January one.
            Assert.Equal(new[] { "second" + trayId, "first" + trayId }, items.Select(i => i.documentID));
            // With maxCount 1, total stays 2, limited becomes true and one item is returned.
            log.SearchLocationInfoDataForTray("1", Tray(trayId, 1), out total, out limited, out items);
            Assert.Equal(2, total);
            Assert.True(limited);
            Assert.Single(items);
        }

        [Fact]
        public void DocumentSearchReturnsEachLocationOfTheDocument()
        {
            ILocationInfoLogService log = Log();
            string documentId = NewId();
            log.RegisterLocationInfoData("2", Document("A", documentId, "2026-01-01T00:00:00Z"));
            log.RegisterLocationInfoData("2", Document("B", documentId, "2026-01-02T00:00:00Z"));
            SearchDocumentResultItem[] history;
            log.SearchLocationInfoDataForDocument("2", documentId, out history);
            // The document history lists locations oldest first: tray A (1 January) before tray B
            // (2 January).
            Assert.Equal(new[] { "tray A", "tray B" }, history.Select(h => h.trayName));
            Assert.Equal(documentId + "-g", history[0].generationID);
        }

        [Fact]
        public void CancelSearchAbortsTheRunningSearchAndLeavesTheResultsNull()
        {
            ILocationInfoLogService log = Log();
            int total;
            bool limited;
            SearchTrayResultItem[] items;
            log.SearchLocationInfoDataForTray("1", Tray("T", 10), out total, out limited, out items);
            Task<SearchTrayResultItem[]> running = Task.Run(() =>
            {
                log.SearchLocationInfoDataForTray("1", Tray("T", 10), out total, out limited, out items);
                return items;
            });
            System.Threading.Thread.Sleep(300);
            log.CancelSearch();
            Assert.Null(running.Result);
        }

        [Fact]
        public void RequestsGoThroughTheProxyWhenUseFlagIsSet()
        {
            int port;
            Func<string> requestLine = Env.OneShotProxy(out port, "{\"total\":0}");
            Env.SetProxy(1, port, "user");
            try
            {
                // CreateProxy uses the loopback address and the port from the proxy registry
                // settings.
                Assert.Equal(new Uri("http://127.0.0.1:" + port + "/"), ((WebProxy)UtilityHelper.CreateProxy()).Address);
                HttpHelper http = new HttpHelper();
                // the proxy is bypassed for local addresses, so the server is named
                http.CreateGetHttpResponse(Env.RemoteUrl + "api/entry", "token", "nonce", "signature", "instance");
                Assert.StartsWith("GET " + Env.RemoteUrl + "api/entry", requestLine());
                Assert.Equal("{\"total\":0}", http.GetJsonString());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Env.ProxyKey, false);
            }
        }

        [Fact]
        public void SigningStringOrderAndCaseForEachControllerType()
        {
            Dictionary<string, string> request = new Dictionary<string, string>
            {
                { "url", "http://H/api/1/documentLocation" }, { "User-Agent", "UA" }, { "authorization", "Tok" }, { "ClientId", "C" },
                { "InstanceId", "I" }, { "Nonce", "N" }, { "Body", "{\"A\":1}" },
            };
            // Traced: everything is lower-cased, the method is post for registering, "bearer " is
            // put before the token, headers follow in a fixed order, and the body comes last.
            Assert.Equal("post&http://h/api/1/documentlocation&user-agent=ua&authorization=bearer tok&clientid=c&instanceid=i&nonce=n&{\"a\":1}",
                         UtilityHelper.GetOrderedStringInRequest(request, ControllerType.LOG_REGISTER));
            // A tray history search is a GET and leaves out the body.
            Assert.Equal("get&http://h/api/1/documentlocation&user-agent=ua&authorization=bearer tok&clientid=c&instanceid=i&nonce=n",
                         UtilityHelper.GetOrderedStringInRequest(request, ControllerType.LOG_HISTORY_TRAY));
            // With only a URL, just the method and the URL remain.
            Assert.Equal("get&u", UtilityHelper.GetOrderedStringInRequest(new Dictionary<string, string> { { "url", "u" } }, ControllerType.ENTRY));
        }

        [Fact]
        public void SignIsAnUrlEncodedHmacSha512UnderTheTrimmedLowerCaseKey()
        {
            string expected;
            using (HMACSHA512 hmac = new HMACSHA512(Encoding.UTF8.GetBytes("key")))
            {
                // Builds the expected value independently: HMAC-SHA512 under the UTF-8 key, then
                // Base64, then URL-encoding.
                expected = HttpUtility.UrlEncode(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("get&u"))));
            }
            // " KEY " must sign the same as "key", so the key is trimmed and lower-cased.
            Assert.Equal(expected, UtilityHelper.Sign(" KEY ", "get&u"));
            // Empty data yields an empty signature, not a hash.
            Assert.Equal(string.Empty, UtilityHelper.Sign("key", string.Empty));
        }

        [Fact]
        public void ServerCodesBecomeHResults()
        {
            Assert.Equal(0x80040010u, HResult(() => UtilityHelper.ThrowErrorException(ConstData.ERROR_CL_FENTADEX_DISCONNECT)));
            // An unlisted server code such as 3 falls back to ERROR_OTHER.
            Assert.Equal(unchecked((uint)ConstData.ERROR_OTHER), HResult(() => UtilityHelper.ThrowErrorException(3)));
        }

        [Fact]
        public void InstanceIsRenewedDailyAfterFourAm()
        {
            DateTime yesterday = DateTime.Now.AddDays(-1);
            // Writes yesterday's date as year-month-day without zero padding, the format the check
            // reads.
            Env.SetValue(Registry.CurrentUser, InstanceKey, "CurrentTime", string.Format("{0}-{1}-{2}", yesterday.Year, yesterday.Month, yesterday.Day));
            // Renewal of yesterday's instance is due only from 4 a.m. on.
            Assert.Equal(DateTime.Now.Hour >= 4, UtilityHelper.CheckAfterFourHourAM());
            Env.SetValue(Registry.CurrentUser, InstanceKey, "CurrentTime", string.Empty);
            // An empty date always counts as due.
            Assert.True(UtilityHelper.CheckAfterFourHourAM());
        }

        [Fact]
        public void AnUnknownInstanceIsClearedAndReported()
        {
            Env.SetValue(Registry.CurrentUser, InstanceKey, "Instance_id", "unknown");
            Env.SetValue(Registry.CurrentUser, InstanceKey, "Instance_key", "key");
            Env.SetValue(Registry.CurrentUser, InstanceKey, "CurrentTime", DateTime.Now.ToString("yyyy-M-d"));
            TenantItem[] tenants = null;
            // An instance the server does not know must fail with this HRESULT and clear the
            // stored instance.
            Assert.Equal(0x80049D0Cu, HResult(() => new LocationInfoEntryServiceImp().GetTenantList(out tenants)));
            Assert.False(UtilityHelper.CheckSecurityKeyExist());
        }

        [Fact]
        public void ATenantTotalLargerThanItsEntriesIsAnInvalidResponse()
        {
            // A total of 2 with one tenant entry makes parsing read past the array.
            Assert.Throws<IndexOutOfRangeException>(() => Env.Call(new LocationInfoEntryServiceImp(), "ParseResultJsonString",
                                                                    "{\"total\":2,\"tenants\":[{\"id\":1,\"name\":\"a\"}]}"));
        }

        [Fact]
        public void TimeoutValueIsClampedToAnHour()
        {
            HttpHelper http = new HttpHelper();
            try
            {
                // With no TIMEOUT value the default is 180.
                Assert.Equal(180, Env.Call(http, "GetTimeoutInterval"));
                // Traced: 5000 is above the limit and becomes 3600; -1 is out of range and also
                // becomes 3600; 60 is kept.
                Env.SetValue(Registry.LocalMachine, Env.ClientKey, "TIMEOUT", 5000);
                Assert.Equal(3600, Env.Call(http, "GetTimeoutInterval"));
                Env.SetValue(Registry.LocalMachine, Env.ClientKey, "TIMEOUT", -1);
                Assert.Equal(3600, Env.Call(http, "GetTimeoutInterval"));
                Env.SetValue(Registry.LocalMachine, Env.ClientKey, "TIMEOUT", 60);
                Assert.Equal(60, Env.Call(http, "GetTimeoutInterval"));
            }
            finally
            {
                // Deletes only the TIMEOUT value and leaves the rest of the client key in place.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Env.ClientKey, true))
                {
                    key.DeleteValue("TIMEOUT", false);
                }
            }
        }
    }
}
