/*
 * Builds the shared test environment: the static constructor installs WinHost.Launcher, starts a
 * local service on a free loopback port and writes the registry settings the program reads, all
 * before any test touches Env. Helpers write registry values, pick ports, run a one-request proxy
 * and reach private members by reflection. UiHarness starts the main form on its own STA thread
 * and runs a watcher that records and closes message boxes, and tests marshal their work onto that
 * thread through Ui. Test collections run one at a time in ordinal name order.
 */
extern alias app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using FentaDexForm = app::FentaDex.FentaDex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Security.Tests.ByNameOrderer", "Security.Tests")]

namespace Security.Tests
{
    /// <summary>Runs the test classes in name order: processes first, the in-process program's Exit last.</summary>
    public class ByNameOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            // Ordinal comparison sorts by character code, so Z_ExitTests sorts after
            // A_ProcessTests. With parallelization off, this order is the run order.
            return collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>The Windows host stand-in, the stand-in service and the settings both parts read.</summary>
    public static class Env
    {
        public const string ClientKey = @"SOFTWARE\DRAVONOR\DocuWorks\DocuWorks Service Client";
        public const string ProxyKey = @"Software\DRAVONOR\DocuWorks\Settings\Proxy";
        public const string LogModeKey = @"SOFTWARE\DRAVONOR\DocuWorks\DocuWorks Service Client\FentaDex";
        public static readonly string Dir = Path.GetDirectoryName(typeof(Env).Assembly.Location);
        public static readonly string ServerUrl;

        /// <summary>A server that only a proxy reaches.</summary>
        public const string RemoteUrl = "http://tracking.example:8080/";

        /// <summary>
        /// Runs once, on the first use of any Env member, so every test sees the service and
        /// settings in place. ServerUrl is assigned only after the service has started.
        /// </summary>
        static Env()
        {
            WinHost.Launcher.Install();
            int port = FreePort();
            new ServiceStub.Service(port).Start();
            ServerUrl = "http://127.0.0.1:" + port + "/";
            SetServer(ServerUrl);
            SetValue(Registry.LocalMachine, @"SOFTWARE\DRAVONOR\DWTO", "InstallPath", Path.Combine(Dir, "DWTO"));
            // Passing false means no exception when the key is absent, so each run starts with no
            // proxy until SetProxy writes one.
            Registry.CurrentUser.DeleteSubKeyTree(ProxyKey, false);
            // an instance stored by an earlier run is unknown to this run's service
            DWLocationInfoServiceLib.Utility.UtilityHelper.CleanInstanceInfo();
        }

        /// <summary>Today's trace log of FentaDex.</summary>
        public static string TraceLog()
        {
            // The name carries DateTime.Now as yyyyMMdd, so a run that crosses midnight looks at
            // the new day's file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                @"DRAVONOR\DocuWorks\DocuWorks Service Client\FentaDex\log\\") + "TraceLog" + DateTime.Now.ToString("yyyyMMdd") + ".log";
        }

        public static void SetServer(string url)
        {
            SetValue(Registry.LocalMachine, ClientKey, "Server", url);
        }

        /// <summary>Writes a value and closes its key, which writes the store the native readers see.</summary>
        public static void SetValue(RegistryKey root, string key, string name, object value)
        {
            // CreateSubKey also opens an existing key, so this overwrites a value as well as
            // creating it.
            using (RegistryKey opened = root.CreateSubKey(key))
            {
                opened.SetValue(name, value);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the caller
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A loopback URL where nothing listens.</summary>
        public static string DeadUrl()
        {
            // Nothing is started on the port FreePort released, so a request here finds no
            // listener.
            return "http://127.0.0.1:" + FreePort() + "/";
        }

        /// <summary>
        /// Only the flag, port and user vary; the address is always loopback and the password is
        /// fixed.
        /// </summary>
        public static void SetProxy(int useFlag, int port, string user)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProxyKey))
            {
                key.SetValue("UseFlag", useFlag);
                key.SetValue("Address", "127.0.0.1");
                key.SetValue("Port", port);
                key.SetValue("User", user);
                key.SetValue("Password", "secret");
            }
        }

        /// <summary>A proxy that answers one request with the body given and hands back the request line.</summary>
        public static Func<string> OneShotProxy(out int port, string body)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Accepts exactly one connection. The continuation runs off the test thread, and the
            // returned delegate waits on it.
            var accept = listener.AcceptTcpClientAsync().ContinueWith(t =>
            {
                using (TcpClient client = t.Result)
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream);
                    string requestLine = reader.ReadLine();
                    int length = 0;
                    // Headers end at the first blank line. Only Content-Length is kept, so a
                    // request without it counts as having no body.
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        {
                            // 15 is the length of "Content-Length:", so the rest of the line is
                            // the number.
                            length = int.Parse(line.Substring(15).Trim());
                        }
                    }
                    // The request body is read and discarded before the reply is written.
                    reader.Read(new char[length], 0, length);
                    // Content-Length counts UTF-8 bytes, not chars, so a body with non-ASCII text
                    // still matches its header.
                    byte[] bytes = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                                                          + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                    stream.Write(bytes, 0, bytes.Length);
                    listener.Stop();
                    return requestLine;
                }
            });
            // Gives the captured request line, or null if no request completed within 30 seconds.
            return () => accept.Wait(TimeSpan.FromSeconds(30)) ? accept.Result : null;
        }

        /// <summary>
        /// Passing a Type calls a static method; otherwise it calls an instance method on the
        /// object's runtime type. Looking up by name alone throws AmbiguousMatchException when the
        /// method has overloads.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception so tests can assert on its type rather than
                // on TargetInvocationException.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Uses the same Type-or-object rule as Call, but for fields. A missing field yields a null
        /// FieldInfo and then a NullReferenceException.
        /// </summary>
        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return (T)field.GetValue(target is Type ? null : target);
        }

        public static void Set(object target, string name, object value)
        {
            // Finds only non-public instance fields, and unlike Get and Call it cannot target a
            // Type.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms. With seconds=30 that is about 300 polls, plus one final check so
            // a condition that turns true at the deadline still counts.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }
    }

    /// <summary>
    /// The program's main form on its own UI thread, as Program starts it, with a watcher that
    /// reads and closes each message box (no test blocks on one) and acts on the progress dialog.
    /// </summary>
    public sealed class UiHarness
    {
        /// <summary>
        /// Created on first use of Instance. The getter takes no lock, and tests here don't run in
        /// parallel.
        /// </summary>
        private static UiHarness _instance;
        /// <summary>
        /// Texts of the message boxes in the order they were found. Locked because the watcher adds
        /// on the UI thread while tests read on their own threads.
        /// </summary>
        private readonly List<string> _boxes = new List<string>();
        public readonly FentaDexForm Form;
        public readonly Thread UiThread;

        /// <summary>What to do with the sign-in progress dialog when it shows; null leaves it alone.</summary>
        public Action<Form> OnProgress;

        public static UiHarness Instance
        {
            get { return _instance ?? (_instance = new UiHarness()); }
        }

        private UiHarness()
        {
            // Resets the server to the local service so a URL written by an earlier test doesn't
            // reach the new form.
            Env.SetServer(Env.ServerUrl);
            FentaDexForm form = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            UiThread = new Thread(() =>
            {
                // The form is created on the UI thread so its handle belongs to that thread. ready
                // is set from Load, so the constructor waits until the message loop is showing the
                // form.
                form = new FentaDexForm();
                form.Load += (s, e) => ready.Set();
                Application.Run(form);
            });
            // WinForms needs a single-threaded apartment.
            UiThread.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test process exit even if the message loop never ends.
            UiThread.IsBackground = true;
            UiThread.Start();
            // Waits at most 60 seconds; if Load never fires, Form stays null.
            ready.WaitOne(TimeSpan.FromSeconds(60));
            Form = form;
            new Thread(Watch) { IsBackground = true }.Start();
        }

        public T Ui<T>(Func<T> action)
        {
            // Invoke runs the delegate on the UI thread and blocks until it returns its result.
            return (T)Form.Invoke(action);
        }

        public void Ui(Action action)
        {
            Form.Invoke(action);
        }

        public int BoxCount
        {
            get { lock (_boxes) { return _boxes.Count; } }
        }

        /// <summary>The text of the message box shown after the first <paramref name="seen"/> ones.</summary>
        public string WaitBox(int seen)
        {
            // seen is a zero-based index: calling WaitBox with the BoxCount taken before an action
            // returns the first box that action shows.
            Assert.True(Env.WaitFor(() => BoxCount > seen, 60), "no message box was shown");
            lock (_boxes)
            {
                return _boxes[seen];
            }
        }

        /// <summary>
        /// Every 200 ms, on the UI thread, records and closes each open message box and hands a
        /// visible progress dialog to OnProgress. Loops until the UI thread ends.
        /// </summary>
        private void Watch()
        {
            while (UiThread.IsAlive)
            {
                Thread.Sleep(200);
                try
                {
                    Form.Invoke(new Action(() =>
                    {
                        // Copies OpenForms first because closing a form changes that collection
                        // during the loop.
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            // Matches message boxes by type name and reads their text from the
                            // field msgbox_text.
                            if (open.GetType().Name == "MessageBoxForm")
                            {
                                lock (_boxes)
                                {
                                    _boxes.Add(Env.Get<string>(open, "msgbox_text"));
                                }
                                open.Close();
                            }
                            else if (open is app::FentaDex.AuthProgressBar && open.Visible && OnProgress != null)
                            {
                                // Called on every pass while the dialog stays visible, not just
                                // once.
                                OnProgress(open);
                            }
                        }
                    }));
                }
                catch (Exception)
                {
                    // the form is gone (Exit)
                }
            }
        }
    }
}
