// Stand-in for the Windows host, managed part: patches at start what Mono leaves out of the
// .NET Framework on Linux, then runs the target assembly. Not part of the product.
//  - WindowsIdentity.User: a stable per-user SID made from the Unix user id.
//  - ChannelServices.RegisterChannel(channel, true): registered unsecured (the IPC socket is the
//    user's own file), since Mono refuses its IPC channel as not securable.
//  - Process.Start(url): a stand-in browser that fetches the URL on its own thread, following
//    redirects. Process.Start of a managed .exe starts it through this launcher.
//  - A named Mutex: a cross-process lock (flock on a file in the temp folder).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;

namespace WinHost
{
    public static class Launcher
    {
        private const int O_RDWR = 2;
        private const int O_CREAT = 0x40;
        private const int LOCK_EX = 2;
        private const int LOCK_NB = 4;

        private static readonly ConditionalWeakTable<Mutex, string> MutexNames = new ConditionalWeakTable<Mutex, string>();
        private static bool _installed;
        private static Assembly _target;

        [DllImport("libc")]
        private static extern uint getuid();

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int flock(int fd, int operation);

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Launcher.exe PROGRAM.exe [ARGS...]");
                return 2;
            }
            Install();
            string target = Path.GetFullPath(args[0]);
            // The target's own folder serves the assemblies it references, whatever their version.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string path = Path.Combine(Path.GetDirectoryName(target), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            _target = Assembly.LoadFrom(target);
            return AppDomain.CurrentDomain.ExecuteAssembly(target, args.Skip(1).ToArray());
        }

        /// <summary>Applies the patches once per process.</summary>
        public static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;
            Harmony harmony = new Harmony("WinHost");
            harmony.Patch(AccessTools.PropertyGetter(typeof(WindowsIdentity), "User"), Prefix("UserPrefix"));
            harmony.Patch(AccessTools.Method(typeof(ChannelServices), "RegisterChannel", new[] { typeof(IChannel), typeof(bool) }),
                          Prefix("RegisterChannelPrefix"));
            harmony.Patch(AccessTools.Method(typeof(Process), "Start", new[] { typeof(string) }), Prefix("ProcessStartPrefix"));
            harmony.Patch(AccessTools.Constructor(typeof(Mutex), new[] { typeof(bool), typeof(string) }),
                          postfix: new HarmonyMethod(typeof(Launcher), "MutexPostfix"));
            harmony.Patch(AccessTools.Method(typeof(WaitHandle), "WaitOne", new[] { typeof(int), typeof(bool) }), Prefix("WaitOnePrefix"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(Application), "ProductName"), Prefix("ProductNamePrefix"));
        }

        private static HarmonyMethod Prefix(string name)
        {
            return new HarmonyMethod(typeof(Launcher), name);
        }

        private static bool UserPrefix(ref SecurityIdentifier __result)
        {
            __result = new SecurityIdentifier("S-1-5-21-1000-1000-1000-" + getuid());
            return false;
        }

        /// <summary>The entry assembly stays the launcher's, so the product is read from the target.</summary>
        private static bool ProductNamePrefix(ref string __result)
        {
            if (_target == null)
            {
                return true;
            }
            __result = _target.GetCustomAttribute<AssemblyProductAttribute>().Product;
            return false;
        }

        private static void RegisterChannelPrefix(object[] __args)
        {
            __args[1] = false;
        }

        private static bool ProcessStartPrefix(object[] __args, ref Process __result)
        {
            string fileName = (string)__args[0];
            if (fileName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                new Thread(() => Browse(fileName)) { IsBackground = true }.Start();
                __result = null;
                return false;
            }
            if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(fileName) && IsManaged(fileName))
            {
                string launcher = typeof(Launcher).Assembly.Location;
                __result = Process.Start(new ProcessStartInfo("mono", "\"" + launcher + "\" \"" + fileName + "\"") { UseShellExecute = false });
                return false;
            }
            return true;
        }

        private static bool IsManaged(string fileName)
        {
            try
            {
                AssemblyName.GetAssemblyName(fileName);
                return true;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        /// <summary>The stand-in browser: fetches the page and follows its redirects.</summary>
        private static void Browse(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = true;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string page = reader.ReadToEnd();
                    Console.WriteLine("browser: {0} {1} ({2} chars)", (int)response.StatusCode, response.ResponseUri, page.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("browser: {0} failed: {1}", url, ex.Message);
            }
        }

        private static void MutexPostfix(Mutex __instance, object[] __args)
        {
            if (__args[1] != null)
            {
                MutexNames.Add(__instance, (string)__args[1]);
            }
        }

        private static bool WaitOnePrefix(WaitHandle __instance, object[] __args, ref bool __result)
        {
            Mutex mutex = __instance as Mutex;
            string name;
            if (mutex == null || !MutexNames.TryGetValue(mutex, out name))
            {
                return true;
            }
            string safeName = string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            string path = Path.Combine(Path.GetTempPath(), "winhost-mutex-" + getuid() + "-" + safeName);
            int fd = open(path, O_RDWR | O_CREAT, Convert.ToInt32("600", 8));
            int timeout = (int)__args[0];
            // The descriptor stays open: the lock is held until the process ends.
            __result = fd >= 0 && flock(fd, LOCK_EX | (timeout == Timeout.Infinite ? 0 : LOCK_NB)) == 0;
            return false;
        }
    }
}
