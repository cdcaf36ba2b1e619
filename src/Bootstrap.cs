/*
 * Prepares the per-user runtime folders, unpacks bundled resources into them and then starts the
 * Windows Forms window. Main fixes the folder paths in static fields first, extracts the assets,
 * hooks assembly resolution to resources inside the executable, and only then reaches AppLauncher.
 * A session-wide mutex lets one window run at a time, and a later launch writes its argument to a
 * named pipe and exits. Self-test runs skip that single-instance check.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace GarbeLia.QWeather
{
    internal static class Bootstrap
    {
        /// <summary>
        /// ForwardToExisting connects to this pipe name to hand a launch argument to the window
        /// already open.
        /// </summary>
        private const string PipeName = "GarbeLia.QWeather.Desktop.IPC.v5";

        /// <summary>
        /// Main sets these three paths before anything else reads them, and AppLauncher uses
        /// RuntimeDir as the WebView2 loader folder.
        /// </summary>
        public static string RuntimeDir;
        public static string WebRootDir;
        public static string DataDir;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            // A failure here is ignored so startup continues.
            try { SetProcessDPIAware(); } catch { }

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarbeLia", "QWeather");
            RuntimeDir  = Path.Combine(root, "runtime-v5.0.0");
            WebRootDir  = Path.Combine(RuntimeDir, "www");
            DataDir     = Path.Combine(root, "WebView2Data");

            Directory.CreateDirectory(RuntimeDir);
            Directory.CreateDirectory(WebRootDir);
            Directory.CreateDirectory(DataDir);

            // Extraction runs before the resolver is registered and before any WebView2 type is
            // touched, so the loader DLL is on disk by then.
            ExtractAssets();

            // Helper-library types are only used inside AppLauncher.RunApp, which the runtime
            // compiles after this handler is in place.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveEmbeddedAssembly;

            bool selfTest = false;
            string selfTestShot = null;
            string initialUri = null;

            if (args != null)
            {
                // The last non-blank argument that is neither the flag nor its screenshot path
                // becomes initialUri.
                for (int i = 0; i < args.Length; i++)
                {
                    if (string.Equals(args[i], "--self-test", StringComparison.OrdinalIgnoreCase))
                    {
                        selfTest = true;
                        if (i + 1 < args.Length) selfTestShot = args[++i];
                    }
                    else if (!string.IsNullOrWhiteSpace(args[i])) initialUri = args[i];
                }
            }

            Mutex singleInstance = null;
            // Self-test runs take no mutex, so they can run beside an open window.
            if (!selfTest)
            {
                bool createdNew;
                // The Local namespace scopes the name to the current session, and createdNew is
                // false when another process there already owns it.
                singleInstance = new Mutex(true, "Local\\GarbeLia_QWeather_SingleInstance_v5", out createdNew);
                if (!createdNew)
                {
                    ForwardToExisting(initialUri ?? "qweather://observatory");
                    return 0;
                }
            }

            int exitCode = AppLauncher.RunApp(initialUri, selfTest, selfTestShot);
            // Keeps the mutex object reachable until the form closes, so it is not collected and
            // released while the app runs.
            GC.KeepAlive(singleInstance);
            return exitCode;
        }

        private static void ForwardToExisting(string payload)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits up to 800 ms. On a timeout or any error the catch ends the call
                    // quietly, and Main still returns 0.
                    client.Connect(800);
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                }
            }
            catch { }
        }

        private static void ExtractAssets()
        {
            // Extract WebView2Loader.dll
            ExtractRes("WebView2Loader.dll", Path.Combine(RuntimeDir, "WebView2Loader.dll"));

            // Extract QWeather icon
            ExtractRes("qweather.ico", Path.Combine(RuntimeDir, "qweather.ico"));

            // Extract dist.zip to WebRoot
            string distZip = Path.Combine(RuntimeDir, "dist.zip");
            ExtractRes("dist.zip", distZip);

            string markerFile = Path.Combine(WebRootDir, ".extracted_v5");
            // The marker is written only after a full unzip, so a missing marker or index.html
            // wipes the folder and extracts again.
            if (!File.Exists(markerFile) || !File.Exists(Path.Combine(WebRootDir, "index.html")))
            {
                try {
                    if (Directory.Exists(WebRootDir)) Directory.Delete(WebRootDir, true);
                    Directory.CreateDirectory(WebRootDir);
                    ZipFile.ExtractToDirectory(distZip, WebRootDir);
                    File.WriteAllText(markerFile, "5.0.0");
                } catch { }
            }
        }

        private static void ExtractRes(string name, string dest)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing resource leaves nothing written.
                if (s == null) return;
                try
                {
                    // The file is rewritten only when it is absent or its length differs from the
                    // resource.
                    if (File.Exists(dest) && new FileInfo(dest).Length == s.Length) return;
                    using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read))
                        s.CopyTo(fs);
                }
                catch { }
            }
        }

        private static Assembly OnResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name.Name + ".dll"))
            {
                if (s == null) return null;
                byte[] data = new byte[s.Length];
                int read = 0;
                // Read may return fewer bytes than asked, so the loop runs until the buffer is
                // full or the stream ends.
                while (read < data.Length)
                {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return Assembly.Load(data);
            }
        }
    }

    internal static class AppLauncher
    {
        public static int RunApp(string initialUri, bool selfTest, string selfTestShot)
        {
            // This has to be set before any WebView2 environment is created.
            CoreWebView2Environment.SetLoaderDllFolderPath(Bootstrap.RuntimeDir);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            QWeatherForm form = new QWeatherForm(initialUri, selfTest, selfTestShot);
            Application.Run(form);
            // Application.Run returns only after the form closes, so ExitCode holds its final
            // value.
            return form.ExitCode;
        }
    }
}
