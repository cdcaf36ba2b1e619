/*
 * Hosts a local web page in a WebView2 control under a custom top bar, with buttons and keys that
 * navigate, reload and toggle full screen. Construction only builds controls and wires events. The
 * browser is set up once the form is first shown, after which navigation, permission and popup
 * handlers keep the page inside this one view. In self-test mode the first completed navigation
 * triggers a page check, an optional screenshot and closing the form, with the result left in
 * ExitCode. Otherwise a background thread listens on a named pipe and brings the window forward
 * whenever a client connects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarbeLia.QWeather
{
    /// <summary>
    /// WebView2 desktop host for QWeather.
    /// </summary>
    internal sealed class QWeatherForm : Form
    {
        /// <summary>
        /// The host name here must match the one mapped to the web root folder in InitWebViewAsync,
        /// or the home page will not resolve.
        /// </summary>
        private const string EmbeddedOriginUrl = "https://qweather.sovereign.local/index.html";
        /// <summary>
        /// Both the listener and any client must use this exact name for the bring-to-front signal
        /// to arrive.
        /// </summary>
        private const string PipeName = "GarbeLia.QWeather.Desktop.IPC.v5";

        // ---------- Top bar ----------
        private readonly Panel topBar;
        private readonly Button homeBtn;
        private readonly Button backBtn;
        private readonly Button fwdBtn;
        private readonly Button reloadBtn;
        private readonly Label locationPill;
        private readonly Button local3059Btn;
        private readonly Button cloudBtn;
        private readonly Button libesBtn;
        private readonly Button fullScreenBtn;

        private readonly WebView2 webView;
        private readonly string initialUri;
        private readonly bool selfTest;
        private readonly string selfTestShot;
        /// <summary>
        /// Holds the process result for self-test runs: 0 pass, 1 closed before a check ran, 2
        /// browser setup failed, 3 page check failed, 4 check threw.
        /// </summary>
        public int ExitCode { get; private set; }
        /// <summary>
        /// The prev fields are only meaningful while isFullScreen is true; they are captured on
        /// entry and restored on exit.
        /// </summary>
        private bool isFullScreen = false;
        private FormWindowState prevWindowState;
        private FormBorderStyle prevBorderStyle;
        /// <summary>
        /// Written on the UI thread and read by the pipe thread, which is why it is volatile.
        /// </summary>
        private volatile bool shuttingDown = false;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public QWeatherForm(string initialUri, bool selfTest, string selfTestShot)
        {
            this.initialUri = initialUri;
            this.selfTest = selfTest;
            this.selfTestShot = selfTestShot;
            // A self-test starts as failed (1), so closing the window before any check completes
            // never reports success.
            this.ExitCode = selfTest ? 1 : 0;
            this.Text = "QWeather — 360° Atmospheric & Sub-Terrestrial Sky Observatory (v5.0.0)";
            this.BackColor = System.Drawing.Color.FromArgb(0x06, 0x09, 0x12);
            this.ForeColor = System.Drawing.Color.FromArgb(0xF1, 0xF5, 0xF9);
            this.MinimumSize = new System.Drawing.Size(960, 640);
            this.Size = new System.Drawing.Size(1420, 900);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.KeyPreview = true;

            string iconPath = Path.Combine(Bootstrap.RuntimeDir, "qweather.ico");
            if (File.Exists(iconPath))
            {
                // A missing or unreadable icon file leaves the default icon instead of stopping
                // startup.
                try { this.Icon = new System.Drawing.Icon(iconPath); } catch { }
            }

            // ----- Build top bar -----
            topBar = new Panel();
            topBar.Dock = DockStyle.Top;
            topBar.Height = 42;
            topBar.BackColor = System.Drawing.Color.FromArgb(0x0A, 0x10, 0x20);

            homeBtn = MakeBtn("🔭 360° Observatory", System.Drawing.Color.FromArgb(56, 189, 248), System.Drawing.Color.FromArgb(4, 11, 24), 146, true);
            homeBtn.Click += delegate { NavigateUrl(EmbeddedOriginUrl); };

            backBtn = MakeBtn("◀", System.Drawing.Color.FromArgb(0x12, 0x1C, 0x34), System.Drawing.Color.FromArgb(203, 213, 225), 34, false);
            backBtn.Click += delegate { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoBack) webView.CoreWebView2.GoBack(); };
            fwdBtn = MakeBtn("▶", System.Drawing.Color.FromArgb(0x12, 0x1C, 0x34), System.Drawing.Color.FromArgb(203, 213, 225), 34, false);
            fwdBtn.Click += delegate { if (webView.CoreWebView2 != null && webView.CoreWebView2.CanGoForward) webView.CoreWebView2.GoForward(); };
            reloadBtn = MakeBtn("↻", System.Drawing.Color.FromArgb(0x12, 0x1C, 0x34), System.Drawing.Color.FromArgb(103, 232, 249), 36, true);
            reloadBtn.Click += delegate { if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload(); };

            locationPill = new Label();
            locationPill.Text = "🔭 qweather.sovereign.local · 360° Zenith & Nadir · 720 Half-Hour Frames · Node N59";
            locationPill.AutoEllipsis = true;
            // The label shows "&" and addresses as they are, not as mnemonic markers.
            locationPill.UseMnemonic = false;
            locationPill.TextAlign = ContentAlignment.MiddleLeft;
            locationPill.BackColor = System.Drawing.Color.FromArgb(0x0D, 0x16, 0x2C);
            locationPill.ForeColor = System.Drawing.Color.FromArgb(186, 230, 253);
            locationPill.Font = new System.Drawing.Font("Consolas", 9.2f, FontStyle.Bold);
            locationPill.Padding = new Padding(10, 0, 10, 0);

            local3059Btn = MakeBtn("⚡ Local :3059", System.Drawing.Color.FromArgb(14, 34, 34), System.Drawing.Color.FromArgb(110, 231, 183), 106, true);
            local3059Btn.Click += delegate { NavigateUrl("http://localhost:3059/"); };

            cloudBtn = MakeBtn("🌐 Live Cloud", System.Drawing.Color.FromArgb(0x18, 0x16, 0x30), System.Drawing.Color.FromArgb(216, 180, 254), 104, true);
            cloudBtn.Click += delegate { NavigateUrl("https://cloud.example/qweather/"); };

            libesBtn = MakeBtn("🛍\uFE0F Libes", System.Drawing.Color.FromArgb(0x20, 0x1A, 0x0E), System.Drawing.Color.FromArgb(253, 230, 138), 84, true);
            libesBtn.Click += delegate { NavigateUrl("https://libes.cloud.example/store"); };

            fullScreenBtn = MakeBtn("⛶ F11", System.Drawing.Color.FromArgb(0x12, 0x1C, 0x34), System.Drawing.Color.FromArgb(226, 232, 240), 64, false);
            fullScreenBtn.Click += delegate { ToggleFullScreen(); };

            topBar.Controls.AddRange(new Control[] {
                homeBtn, backBtn, fwdBtn, reloadBtn, locationPill,
                local3059Btn, cloudBtn, libesBtn, fullScreenBtn
            });
            topBar.Resize += delegate { this.LayoutTopBar(); };

            // ----- WebView -----
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0x06, 0x09, 0x12);

            // Docking is resolved from the last added control back to the first, so the bar claims
            // its 42 pixels at the top and the view fills the rest; swapping these two lines would
            // let the view cover the bar.
            this.Controls.Add(webView);
            this.Controls.Add(topBar);

            // The caption colours need a window handle, so they are applied once the handle exists
            // rather than in the constructor.
            this.HandleCreated += delegate { this.ApplyDarkCaption(); };
            // The browser is created only after the form is visible; until then CoreWebView2 is
            // null and every navigation or reload request is silently ignored.
            this.Shown += async delegate { await this.InitWebViewAsync(); };

            this.KeyDown += this.OnKeyDownHandler;
            this.FormClosing += delegate { shuttingDown = true; };

            // Self-test runs skip the pipe listener, so a test instance neither takes the pipe
            // name nor reacts to other launches.
            if (!selfTest)
            {
                StartIpcServer();
            }
        }

        private Button MakeBtn(string text, System.Drawing.Color bg, System.Drawing.Color fg, int width, bool bold)
        {
            return new Button()
            {
                Text = text,
                Width = width,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = System.Drawing.Color.FromArgb(0x26, 0x36, 0x58) },
                BackColor = bg,
                ForeColor = fg,
                Cursor = Cursors.Hand,
                Font = new System.Drawing.Font("Segoe UI", 8.6f, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        /// <summary>
        /// Places the left group from x = 10 and the right group back from the right edge, then
        /// gives the location pill the space between. Example: at a bar width of 1000 the left
        /// group ends at x = 282, the right group leaves rightX = 606, and the pill is 324 wide. It
        /// keeps at least 140 pixels even when that reaches into the right-hand buttons.
        /// </summary>
        private void LayoutTopBar()
        {
            int y = 7;
            int h = 28;
            int gap = 6;
            int x = 10;
            homeBtn.SetBounds(x, y, homeBtn.Width, h); x += homeBtn.Width + gap;
            backBtn.SetBounds(x, y, backBtn.Width, h); x += backBtn.Width + 4;
            fwdBtn.SetBounds(x, y, fwdBtn.Width, h); x += fwdBtn.Width + 4;
            reloadBtn.SetBounds(x, y, reloadBtn.Width, h); x += reloadBtn.Width + gap + 2;
            int rightX = topBar.ClientSize.Width - 10;
            fullScreenBtn.SetBounds(rightX - fullScreenBtn.Width, y, fullScreenBtn.Width, h);
            rightX -= fullScreenBtn.Width + gap;
            libesBtn.SetBounds(rightX - libesBtn.Width, y, libesBtn.Width, h);
            rightX -= libesBtn.Width + gap;
            cloudBtn.SetBounds(rightX - cloudBtn.Width, y, cloudBtn.Width, h);
            rightX -= cloudBtn.Width + gap;
            local3059Btn.SetBounds(rightX - local3059Btn.Width, y, local3059Btn.Width, h);
            rightX -= local3059Btn.Width + gap + 2;
            locationPill.SetBounds(x, y, Math.Max(140, rightX - x), h);
        }

        /// <summary>
        /// The colour values are packed with red in the low byte, so 0x06 | 0x09 &lt;&lt; 8 | 0x12
        /// &lt;&lt; 16 gives 0x120906, matching the form's BackColor; any failure of the native
        /// call is swallowed and the default caption stays.
        /// </summary>
        private void ApplyDarkCaption()
        {
            try
            {
                int on = 1;
                DwmSetWindowAttribute(this.Handle, 20, ref on, 4);
                int capColor = 0x06 | (0x09 << 8) | (0x12 << 16);
                DwmSetWindowAttribute(this.Handle, 35, ref capColor, 4);
                int textColor = 241 | (245 << 8) | (249 << 16);
                DwmSetWindowAttribute(this.Handle, 36, ref textColor, 4);
            }
            catch { }
        }

        /// <summary>
        /// Lays out the bar first, then creates a browser environment that uses Bootstrap.DataDir
        /// for its user data and lets media autoplay without a user gesture. Handlers are attached
        /// before the first Navigate, so even the first page load updates the pill and can start
        /// the self-test. A failure shows a message box, or in self-test mode writes the error,
        /// sets ExitCode 2 and closes.
        /// </summary>
        private async Task InitWebViewAsync()
        {
            LayoutTopBar();
            try
            {
                var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
                var env = await CoreWebView2Environment.CreateAsync(null, Bootstrap.DataDir, options);
                await webView.EnsureCoreWebView2Async(env);
                var core = webView.CoreWebView2;
                core.Settings.IsScriptEnabled = true;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.UserAgent = core.Settings.UserAgent + " QWeatherWindows/5.0.0 SovereignTriad";
                // Serves files from Bootstrap.WebRootDir under the virtual host name, which is
                // what lets EmbeddedOriginUrl load the bundled page.
                core.SetVirtualHostNameToFolderMapping("qweather.sovereign.local", Bootstrap.WebRootDir, CoreWebView2HostResourceAccessKind.Allow);

                core.PermissionRequested += (s, e) =>
                {
                    // Only geolocation for the bundled page is granted automatically; other sites
                    // and any other permission kind keep the default handling, which asks the user.
                    if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation && e.Uri.StartsWith("https://qweather.sovereign.local/", StringComparison.OrdinalIgnoreCase))
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                core.NavigationCompleted += async (s, e) =>
                {
                    string src = core.Source ?? "";
                    // Pages on the bundled host get the fixed label; any other page shows its
                    // address, and a null Source shows an empty one.
                    if (src.StartsWith("https://qweather.sovereign.local", StringComparison.OrdinalIgnoreCase))
                    {
                        this.locationPill.Text = "🔭 qweather.sovereign.local · 360° Zenith & Nadir · 720 Half-Hour Frames · Node N59";
                    }
                    else
                    {
                        this.locationPill.Text = "🌐 " + src;
                    }

                    if (selfTest)
                    {
                        await RunSelfTestAsync(e.IsSuccess);
                    }
                };

                core.NewWindowRequested += (s, e) =>
                {
                    // Marking the request handled stops a separate popup window, and the target is
                    // opened in this same view instead.
                    e.Handled = true;
                    if (!string.IsNullOrWhiteSpace(e.Uri)) NavigateUrl(e.Uri);
                };

                NavigateUrl(EmbeddedOriginUrl);
            }
            catch (Exception ex)
            {
                if (selfTest)
                {
                    Console.Error.WriteLine("SELFTEST_ERR=" + ex.Message);
                    ExitCode = 2;
                    this.Close();
                    return;
                }
                MessageBox.Show(
                    "WebView2 error:\n" + ex.Message,
                    "QWeather", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs after a completed navigation: it waits, reads two facts from the DOM, optionally
        /// saves a PNG of the view, prints the marker, then always closes the form.
        /// ExecuteScriptAsync returns the result JSON-encoded, and because the script already
        /// returns a string the inner quotes arrive escaped, so the check tests both the plain and
        /// the escaped rootLen-0 forms. It passes (0) only if navigation succeeded, the title test
        /// is true and the root element is non-empty; otherwise it gives 3, or 4 if anything
        /// throws.
        /// </summary>
        private async Task RunSelfTestAsync(bool navOk)
        {
            try
            {
                try
                {
                    // Give the page's on-load React/script time to finish before we read the DOM.
                    await Task.Delay(1200);
                    var marker = await webView.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify({ rootLen: document.getElementById('root') ? document.getElementById('root').innerHTML.length : 0, hasTitle: document.title.toLowerCase().indexOf('qweather') >= 0 })");
                    if (!string.IsNullOrWhiteSpace(selfTestShot))
                    {
                        var dir = Path.GetDirectoryName(selfTestShot);
                        // A bare file name has no directory part, so the file is then written
                        // relative to the current directory.
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        using (var fs = new FileStream(selfTestShot, FileMode.Create, FileAccess.Write))
                        {
                            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                        }
                    }
                    Console.WriteLine("QWEATHER_SELFTEST=" + marker);
                    ExitCode = (navOk && marker != null && marker.Contains("true") && !marker.Contains("\"rootLen\":0") && !marker.Contains("\\\"rootLen\\\":0")) ? 0 : 3;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SELFTEST_EX=" + ex.Message);
                    ExitCode = 4;
                }
            }
            finally
            {
                this.Close();
            }
        }

        private void NavigateUrl(string url)
        {
            // Calls made before the browser is ready, or with a blank address, do nothing.
            if (webView.CoreWebView2 != null && !string.IsNullOrWhiteSpace(url))
                webView.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Entering full screen saves the current state and border, then goes to Normal before
        /// removing the border and maximizing. Setting Maximized on a window that is already
        /// maximized changes nothing, so the Normal step forces a fresh maximize without a border.
        /// Leaving full screen restores the border first and then the saved state.
        /// </summary>
        private void ToggleFullScreen()
        {
            if (!isFullScreen)
            {
                prevWindowState = WindowState;
                prevBorderStyle = FormBorderStyle;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                isFullScreen = true;
                fullScreenBtn.Text = "❐ Exit";
            }
            else
            {
                FormBorderStyle = prevBorderStyle;
                WindowState = prevWindowState;
                isFullScreen = false;
                fullScreenBtn.Text = "⛶ F11";
            }
        }

        /// <summary>
        /// KeyPreview is enabled in the constructor, so these keys are seen by the form ahead of
        /// its child controls. F11 toggles full screen, Alt+Home goes to the bundled page, and F5
        /// or Ctrl+R reloads.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
                return;
            }
            if (e.Alt && e.KeyCode == Keys.Home)
            {
                NavigateUrl(EmbeddedOriginUrl);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                if (webView.CoreWebView2 != null) webView.CoreWebView2.Reload();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Serves one connection at a time. Whatever the client sends is read to its end and
        /// ignored, and each connection only restores a minimized window and activates it. The UI
        /// work is posted with BeginInvoke because this loop runs on its own thread.
        /// </summary>
        private void StartIpcServer()
        {
            Thread ipcThread = new Thread(() =>
            {
                while (!shuttingDown)
                {
                    try
                    {
                        // Creating a new server instance on each pass allows a later client to
                        // connect after the previous one has been handled.
                        using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            server.WaitForConnection();
                            // A connection that arrives after closing has started ends the loop
                            // without touching the form.
                            if (shuttingDown) break;
                            using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                            {
                                reader.ReadToEnd();
                                // Posting to a disposed form or one with no handle would throw, so
                                // the bring-to-front step is skipped then.
                                if (!IsDisposed && IsHandleCreated)
                                {
                                    BeginInvoke(new MethodInvoker(() =>
                                    {
                                        if (WindowState == FormWindowState.Minimized)
                                        {
                                            WindowState = FormWindowState.Normal;
                                        }
                                        Activate();
                                    }));
                                }
                            }
                        }
                    }
                    catch { Thread.Sleep(300); }
                }
            });
            // As a background thread it is stopped at process exit even while blocked in
            // WaitForConnection, which the shuttingDown flag alone cannot interrupt.
            ipcThread.IsBackground = true;
            ipcThread.Start();
        }
    }
}
