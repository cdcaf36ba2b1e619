using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarbeLia.QWeather.Tests
{
    /// <summary>
    /// Shows a QWeatherForm as AppLauncher does, with Bootstrap's three folders in a new temporary
    /// folder whose www holds the given home page, and waits for its first page. All forms run on
    /// one UI thread, because Mono's WindowsFormsSynchronizationContext posts to the thread that
    /// first used it.
    /// </summary>
    internal sealed class Window
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static Window()
        {
            Thread ui = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public const string Home = "https://qweather.sovereign.local/index.html";
        public const string HomeLabel = "🔭 qweather.sovereign.local · 360° Zenith & Nadir · 720 Half-Hour Frames · Node N59";

        private Window(QWeatherForm form) { Form = form; }

        public QWeatherForm Form { get; }
        public CoreWebView2 Core => Get<WebView2>("webView").CoreWebView2;
        public string Pill => Get<Label>("locationPill").Text;

        public static void Run(string homePage, Action<Window> test)
        {
            ExceptionDispatchInfo failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try
                {
                    Bootstrap.RuntimeDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Bootstrap.WebRootDir = Path.Combine(Bootstrap.RuntimeDir, "www");
                    Bootstrap.DataDir = Path.Combine(Bootstrap.RuntimeDir, "WebView2Data");
                    Directory.CreateDirectory(Bootstrap.WebRootDir);
                    File.WriteAllText(Path.Combine(Bootstrap.WebRootDir, "index.html"), homePage);
                    // Closing, also after a failure, stops the form's pipe listener taking later tests' clients.
                    QWeatherForm form = new QWeatherForm(null, false, null);
                    try
                    {
                        Window window = new Window(form);
                        form.Show();
                        Pump(() => window.Core != null && window.Core.Source != null);
                        test(window);
                    }
                    finally
                    {
                        form.Close();
                    }
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                done.Set();
            });
            done.Wait();
            failure?.Throw();
        }

        public T Get<T>(string field)
        {
            return (T)typeof(QWeatherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        /// <summary>Sends the keys through the form's own KeyDown handling.</summary>
        public void Press(Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>Does the action and tells whether a navigation completed within the time.</summary>
        public bool Navigates(Action action, int milliseconds = 10000)
        {
            int completed = 0;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> count = (s, e) => completed++;
            Core.NavigationCompleted += count;
            action();
            Pump(() => completed > 0, milliseconds);
            Core.NavigationCompleted -= count;
            return completed > 0;
        }

        public static void Pump(Func<bool> until, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
