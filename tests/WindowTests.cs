/*
 * Drives a shown QWeatherForm through Window.Run, clicking its buttons, sending keys, resizing it
 * and connecting to its named pipe. The results are read from the core's Source, the location
 * pill's text and the bounds of controls. Each navigation step goes through Navigates, so it waits
 * for NavigationCompleted. The stub completes even a failed load, so addresses that cannot be
 * reached still show in the pill without network access.
 */
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GarbeLia.QWeather.Tests
{
    /// <summary>The window's buttons, keys, top bar and pipe, through QWeatherForm as the program builds it.</summary>
    public class WindowTests
    {
        private const string HomePage = "<title>QWeather</title><div id=root>home</div>";

        /// <summary>
        /// Plays a local server on port 3059 with a plain socket: Mono's HttpListener does not
        /// answer inside the test host while the form's thread waits.
        /// </summary>
        [Fact]
        public void HomeButtonAndAltHome_LoadTheBundledPage_AfterADestination()
        {
            Window.Run(HomePage, w =>
            {
                string userAgent = null;
                // A one-request server on loopback: the background task accepts a single client,
                // records its User-Agent and answers one page.
                TcpListener server = new TcpListener(IPAddress.Loopback, 3059);
                server.Start();
                try
                {
                    Task.Run(() =>
                    {
                        using (TcpClient client = server.AcceptTcpClient())
                        using (StreamReader request = new StreamReader(client.GetStream()))
                        {
                            // Header lines are read until the blank line that ends the request;
                            // Substring(12) skips the twelve characters of "User-Agent: ".
                            for (string line = request.ReadLine(); !string.IsNullOrEmpty(line); line = request.ReadLine())
                                if (line.StartsWith("User-Agent: ")) userAgent = line.Substring(12);
                            // An HTTP/1.0 answer with no Content-Length, so closing the connection
                            // at the end of the using marks the end of the body.
                            byte[] page = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\n<title>Local</title><p>local page</p>");
                            client.GetStream().Write(page, 0, page.Length);
                        }
                    });
                    Assert.True(w.Navigates(() => w.Click("local3059Btn")));
                }
                finally
                {
                    // Stopping in finally frees port 3059 even when the navigation assertion
                    // fails.
                    server.Stop();
                }
                Assert.Equal("🌐 http://localhost:3059/", w.Pill);
                Assert.Equal("\"Local\"", w.Core.ExecuteScriptAsync("document.title").Result);
                // The form's suffix on Settings.UserAgent reaches the server because the stub
                // sends that setting on every http(s) request.
                Assert.EndsWith(" QWeatherWindows/5.0.0 SovereignTriad", userAgent);

                Assert.True(w.Navigates(() => w.Press(Keys.Alt | Keys.Home)));
                Assert.Equal(Window.Home, w.Core.Source);
                Assert.Equal(Window.HomeLabel, w.Pill);

                // Going to a destination first means the home button's navigation really changes
                // the page back to Window.Home.
                Assert.True(w.Navigates(() => w.Click("cloudBtn")));
                Assert.True(w.Navigates(() => w.Click("homeBtn")));
                Assert.Equal(Window.Home, w.Core.Source);
                Assert.Equal(Window.HomeLabel, w.Pill);
            });
        }

        [Fact]
        public void Destinations_ThatCannotBeReached_StillShowTheirAddress()
        {
            Window.Run(HomePage, w =>
            {
                Assert.True(w.Navigates(() => w.Click("cloudBtn")));
                Assert.Equal("🌐 https://cloud.example/qweather/", w.Pill);
                Assert.True(w.Navigates(() => w.Click("libesBtn")));
                Assert.Equal("🌐 https://libes.cloud.example/store", w.Pill);
            });
        }

        [Fact]
        public void BackAndForward_MoveOneEntryThroughTheHistory()
        {
            Window.Run(HomePage, w =>
            {
                Assert.True(w.Navigates(() => w.Click("cloudBtn")));
                // Back moves from the second history entry to the first, which is the home page
                // that Window.Run waited for.
                Assert.True(w.Navigates(() => w.Click("backBtn")));
                Assert.Equal(Window.Home, w.Core.Source);
                Assert.Equal(Window.HomeLabel, w.Pill);
                Assert.True(w.Navigates(() => w.Click("fwdBtn")));
                Assert.Equal("🌐 https://cloud.example/qweather/", w.Pill);
            });
        }

        [Fact]
        public void BackAndForward_WithNothingBehindOrAhead_DoNothing()
        {
            Window.Run(HomePage, w =>
            {
                // With only the home entry, CanGoBack and CanGoForward are false, so no navigation
                // completes; the 500 ms limit keeps the expected wait short.
                Assert.False(w.Navigates(() => w.Click("backBtn"), 500));
                Assert.False(w.Navigates(() => w.Click("fwdBtn"), 500));
                Assert.Equal(Window.Home, w.Core.Source);
            });
        }

        [Fact]
        public void ReloadButtonF5AndCtrlR_LoadTheCurrentPageAgain()
        {
            Window.Run(HomePage, w =>
            {
                string index = Path.Combine(Bootstrap.WebRootDir, "index.html");
                // Each rewrite of index.html followed by a reload shows that the page is read from
                // disk again on every load.
                File.WriteAllText(index, "<title>QWeather 1</title>");
                Assert.True(w.Navigates(() => w.Click("reloadBtn")));
                Assert.Equal("\"QWeather 1\"", w.Core.ExecuteScriptAsync("document.title").Result);
                File.WriteAllText(index, "<title>QWeather 2</title>");
                Assert.True(w.Navigates(() => w.Press(Keys.F5)));
                Assert.Equal("\"QWeather 2\"", w.Core.ExecuteScriptAsync("document.title").Result);
                File.WriteAllText(index, "<title>QWeather 3</title>");
                Assert.True(w.Navigates(() => w.Press(Keys.Control | Keys.R)));
                Assert.Equal("\"QWeather 3\"", w.Core.ExecuteScriptAsync("document.title").Result);
                // Reload loads history[current] without adding an entry, so after three reloads
                // there is still nothing behind.
                Assert.False(w.Core.CanGoBack);
            });
        }

        /// <summary>
        /// Mono on 64-bit X11 does not read a maximized state back (WindowState stays Normal), so
        /// full screen is seen as a borderless window that covers the screen.
        /// </summary>
        [Fact]
        public void FullScreen_ButtonEntersAndF11Leaves()
        {
            Window.Run(HomePage, w =>
            {
                w.Click("fullScreenBtn");
                Rectangle screen = Screen.FromControl(w.Form).Bounds;
                // The new bounds arrive through the window system after the click, so the test
                // pumps until they equal the screen's.
                Window.Pump(() => w.Form.Bounds == screen);
                Assert.Equal(screen, w.Form.Bounds);
                Assert.Equal(FormBorderStyle.None, w.Form.FormBorderStyle);
                Assert.Equal("❐ Exit", w.Get<Button>("fullScreenBtn").Text);

                w.Press(Keys.F11);
                Assert.Equal(FormBorderStyle.Sizable, w.Form.FormBorderStyle);
                Assert.Equal(FormWindowState.Normal, w.Form.WindowState);
                Assert.Equal("⛶ F11", w.Get<Button>("fullScreenBtn").Text);
            });
        }

        [Fact]
        public void TopBar_GivesThePillTheSpaceBetween_WithA140PixelFloor()
        {
            Window.Run(HomePage, w =>
            {
                Label pill = w.Get<Label>("locationPill");
                // At a client width of 1000, the pill spans 282 to 606, and 606 plus an 8 pixel
                // gap is 614, where local3059Btn starts. The right-hand buttons end at 990,
                // leaving a 10 pixel margin.
                w.Form.ClientSize = new Size(1000, 700);
                Window.Pump(() => w.Get<Panel>("topBar").Width == 1000);
                Assert.Equal(new Rectangle(282, 7, 324, 28), pill.Bounds);
                Assert.Equal(614, w.Get<Button>("local3059Btn").Left);
                Assert.Equal(990, w.Get<Button>("fullScreenBtn").Right);

                // Clearing MinimumSize lets the form shrink to 600. The right-hand group then
                // moves 400 pixels left, so local3059Btn starts at 214 and the space for the pill
                // falls below zero, and the pill keeps its 140 pixel floor.
                w.Form.MinimumSize = Size.Empty;
                w.Form.ClientSize = new Size(600, 700);
                Window.Pump(() => w.Get<Panel>("topBar").Width == 600);
                Assert.Equal(new Rectangle(282, 7, 140, 28), pill.Bounds);
            });
        }

        /// <summary>
        /// Windows closed by earlier tests of this process still listen on the pipe until a client
        /// reaches them, so the client writes again until this window answers.
        /// </summary>
        [Fact]
        public void PipeClient_RestoresAMinimizedWindow()
        {
            Window.Run(HomePage, w =>
            {
                w.Form.WindowState = FormWindowState.Minimized;
                Window.Pump(() => w.Form.WindowState == FormWindowState.Minimized);
                Assert.Equal(FormWindowState.Minimized, w.Form.WindowState);
                // Up to 20 tries, each connecting for at most one second and then pumping for at
                // most one second, stopping once the window leaves the minimized state.
                for (int i = 0; i < 20 && w.Form.WindowState == FormWindowState.Minimized; i++)
                {
                    try
                    {
                        // The pipe name is fixed, so every window this process has opened listens
                        // on it; one byte is sent per connection.
                        using (NamedPipeClientStream client = new NamedPipeClientStream(".", "GarbeLia.QWeather.Desktop.IPC.v5", PipeDirection.Out))
                        {
                            client.Connect(1000);
                            client.Write(new byte[] { (byte)'q' }, 0, 1);
                        }
                    }
                    catch (IOException)
                    {
                        // A closed window's listener took the connection and dropped it.
                    }
                    Window.Pump(() => w.Form.WindowState != FormWindowState.Minimized, 1000);
                }
                Assert.Equal(FormWindowState.Normal, w.Form.WindowState);
            });
        }
    }
}
