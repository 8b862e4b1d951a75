/*
 * Runs FentaDex as separate processes and checks them from outside: one copy at a time, an IPC
 * server that answers and publishes tokens, and the library's token manager starting it on demand.
 * Answers probes the server through a fresh IpcClient, and each test polls it with Env.WaitFor
 * before asserting anything. Running copies are found by reading /proc command lines. Each test
 * ends with KillFentaDex in a finally block, so the next test starts with no copy running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DWLocationInfoServiceLib.DataStruct;
using DWLocationInfoServiceLib.Utility;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>FentaDex as its own process, started through the Windows host stand-in.</summary>
    public class A_ProcessTests
    {
        /// <summary>
        /// Path of the executable in the test environment's directory; both Process.Start calls and
        /// the command-line match depend on this file name.
        /// </summary>
        private static readonly string FentaDexExe = Path.Combine(Env.Dir, "FentaDex.exe");

        /// <summary>
        /// Any exception while connecting counts as "not answering", so this can be polled while
        /// the process is still starting.
        /// </summary>
        private static bool Answers()
        {
            try
            {
                return new global::FentaDex.IpcClient().RemoteObject.ConnectTest();
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public void StartsOnceAndServesIpc()
        {
            Env.SetServer(Env.ServerUrl);
            Process first = Process.Start(FentaDexExe);
            try
            {
                // Waits up to 60 units of Env.WaitFor for the first copy before starting a second
                // one.
                Assert.True(Env.WaitFor(Answers, 60), "the IPC server did not answer");
                Process second = Process.Start(FentaDexExe);
                // A second start must exit by itself within 60000 ms (60 s), while the first keeps
                // running.
                Assert.True(second.WaitForExit(60000), "a second start was not refused");
                Assert.False(first.HasExited);
            }
            finally
            {
                KillFentaDex();
            }
        }

        [Fact]
        public void IpcClientGetsTheTokensPublishedOnTheRemoteObject()
        {
            Env.SetServer(Env.ServerUrl);
            Process.Start(FentaDexExe);
            try
            {
                Assert.True(Env.WaitFor(Answers, 60), "the IPC server did not answer");
                global::FentaDex.IpcClient client = new global::FentaDex.IpcClient();
                // Passing false asks the client to fetch the data published on the remote object;
                // the three asserts below read that object.
                client.DataTranceFromClient(false);
                Assert.NotEqual(string.Empty, client.RemoteObject.AccessToken);
                Assert.NotEqual(string.Empty, client.RemoteObject.IDToken);
                Assert.Equal(0, client.RemoteObject.ErrorCode);
            }
            finally
            {
                KillFentaDex();
            }
        }

        [Fact]
        public void TokenStartsFentaDexWhenItDoesNotAnswer()
        {
            Env.SetServer(Env.ServerUrl);
            // Precondition: no FentaDex may be answering yet, or the token call would not need to
            // start one.
            Assert.False(Answers());
            Env.SetValue(Registry.CurrentUser, Env.LogModeKey, "LogMode", 2);
            string log = Env.TraceLog();
            // Remembers the log length, so only text written during this test is searched below.
            int logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            try
            {
                string token = DWLocationInfoServiceLib.FentaDex.TokenMgr.Instance.GetTokenId(new HttpHelper());
                Assert.False(string.IsNullOrEmpty(token));
                Assert.True(Answers());
                // started once, however long it takes to answer: no second copy was refused
                Assert.True(Env.WaitFor(() => FentaDexProcessIds().Count == 1));
                // With LogMode 2 set above, a refused second launch would leave this text in the
                // trace log.
                Assert.DoesNotContain("Double launch", File.ReadAllText(log).Substring(logged));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKey(Env.LogModeKey, false);
                KillFentaDex();
            }
        }

        /// <summary>Ends every FentaDex process of this user.</summary>
        internal static void KillFentaDex()
        {
            foreach (int pid in FentaDexProcessIds())
            {
                Process process = Process.GetProcessById(pid);
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Skips /proc entries that are not numeric and skips the test process itself, whose
        /// command line could also name FentaDex.exe.
        /// </summary>
        private static List<int> FentaDexProcessIds()
        {
            List<int> ids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid) && pid != Process.GetCurrentProcess().Id && ReadCommandLine(dir).Contains("FentaDex.exe"))
                {
                    ids.Add(pid);
                }
            }
            return ids;
        }

        /// <summary>
        /// A process that ends between the listing and this read makes the read throw; it then
        /// yields an empty string and is not counted.
        /// </summary>
        private static string ReadCommandLine(string dir)
        {
            try
            {
                return File.ReadAllText(Path.Combine(dir, "cmdline"));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
