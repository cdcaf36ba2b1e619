/*
 * Stand-in for Microsoft.Web.WebView2.Core of the Microsoft.Web.WebView2 package, for machines where
 * the WebView2 browser runtime does not exist (Mono on Linux). It holds only the members QWeather
 * calls. Pages are loaded from a mapped folder or over http(s) and handed to AngleSharp with
 * AngleSharp.Js (Jint), which runs their inline scripts; external scripts, styles and layout are
 * left out. A page's window.open and navigator.geolocation raise NewWindowRequested and
 * PermissionRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Io;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public enum CoreWebView2PermissionKind { Geolocation }

    public enum CoreWebView2PermissionState { Default, Allow }

    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are dropped in this stub, while WebView2 passes them to the
        /// browser process it starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The stand-in needs no native loader, so the folder is not used.</summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// Only the user data folder is used, and only to be created; WebView2 also uses
        /// browserExecutableFolder and options to find and start its runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsScriptEnabled { get; set; } = true;
        /// <summary>
        /// These two settings are only stored here and change nothing, unlike WebView2, where they
        /// switch web messaging and the status bar.
        /// </summary>
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        /// <summary>
        /// A fixed agent string, where WebView2 defaults to its own browser's; FetchAsync sends
        /// this value as the User-Agent header of each http(s) request.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in/1.0";
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly WinForms.WebView2 view;
        private readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly PageScripting scripting;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> history = new List<string>();
        private int current = -1;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            scripting = new PageScripting(this);
        }

        internal IDocument Document { get; private set; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public bool CanGoBack => current > 0;
        public bool CanGoForward => current < history.Count - 1;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current++;
            Load(uri);
        }

        public void GoBack() { if (CanGoBack) Load(history[--current]); }

        public void GoForward() { if (CanGoForward) Load(history[++current]); }

        public void Reload() { if (current >= 0) Load(history[current]); }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Engine engine = scripting.EngineFor(Document);
            JsValue json = new JsonSerializer(engine).Serialize(engine.Evaluate(javaScript));
            view.Invalidate();
            return Task.FromResult(json.IsUndefined() ? "null" : json.ToString());
        }

        /// <summary>
        /// The format argument is ignored, and what is written is a PNG of the control's own text
        /// drawing, not the rendered page that WebView2 captures.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (Bitmap bitmap = new Bitmap(view.Width, view.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) view.Draw(g);
                bitmap.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        /// <summary>A failed load still completes, with IsSuccess false and an empty page.</summary>
        private async void Load(string uri)
        {
            string html = await FetchAsync(uri);
            IConfiguration config = Settings.IsScriptEnabled ? Configuration.Default.With(scripting) : Configuration.Default;
            Document = await BrowsingContext.New(config).OpenAsync(r => r.Content(html ?? "").Address(uri));
            Source = uri;
            view.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null });
        }

        /// <summary>Returns the page's text, or null for a missing file, a failed request or a non-2xx answer.</summary>
        private async Task<string> FetchAsync(string uri)
        {
            try
            {
                Uri address = new Uri(uri);
                string folder;
                if (folders.TryGetValue(address.Host, out folder))
                {
                    string file = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
                    return File.Exists(file) ? File.ReadAllText(file) : null;
                }
                if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps) return null;
                HttpRequestMessage request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, address);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using (HttpResponseMessage response = await Http.SendAsync(request))
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal void OnWindowOpen(string uri)
        {
            ui.Post(_ => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri }), null);
        }

        /// <summary>
        /// There is no position device here, so an allowed request answers code 2 (position
        /// unavailable) and any other answers code 1 (permission denied): no user is asked here.
        /// </summary>
        internal void OnPositionRequest(Engine engine, string uri, JsValue answer)
        {
            ui.Post(_ =>
            {
                var args = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = CoreWebView2PermissionKind.Geolocation, Uri = uri, State = CoreWebView2PermissionState.Default };
                PermissionRequested?.Invoke(this, args);
                engine.Invoke(answer, args.State == CoreWebView2PermissionState.Allow ? 2 : 1);
                view.Invalidate();
            }, null);
        }
    }

    /// <summary>
    /// Runs pages' scripts with AngleSharp.Js, after giving each page's engine the window.open and
    /// navigator.geolocation that CoreWebView2 answers.
    /// </summary>
    internal sealed class PageScripting : IScriptingService
    {
        private readonly JsScriptingService js = new JsScriptingService();
        private readonly CoreWebView2 core;

        internal PageScripting(CoreWebView2 core) { this.core = core; }

        public bool SupportsType(string mimeType) => ((IScriptingService)js).SupportsType(mimeType);

        public Task EvaluateScriptAsync(IResponse response, ScriptOptions options, CancellationToken cancel)
        {
            EngineFor(options.Document);
            return ((IScriptingService)js).EvaluateScriptAsync(response, options, cancel);
        }

        internal Engine EngineFor(IDocument document)
        {
            Engine engine = js.GetOrCreateJint(document);
            if (engine.GetValue("__open").IsUndefined())
            {
                engine.SetValue("__open", new Action<string>(url => core.OnWindowOpen(new Uri(new Uri(document.Url), url).AbsoluteUri)));
                engine.SetValue("__position", new Action<JsValue>(answer => core.OnPositionRequest(engine, document.Url, answer)));
                engine.Execute(
                    "Object.defineProperty(window, 'open', { value: function (url) { __open(String(url)); return null; }, configurable: true, writable: true });" +
                    "Object.defineProperty(window, 'navigator', { value: { geolocation: { getCurrentPosition: function (success, error) {" +
                    " __position(function (code) { if (error) error({ code: code }); }); } } }, configurable: true });");
            }
            return engine;
        }
    }
}
