/*
 * Loads home pages whose inline scripts call window.open or navigator.geolocation, then checks how
 * the shown form answers. A popup address is loaded into the same view and named in the pill. A
 * position request is allowed on the bundled host but not on another host that serves the same
 * file.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace GarbeLia.QWeather.Tests
{
    /// <summary>A page's popup and geolocation requests, as QWeatherForm.InitWebViewAsync answers them.</summary>
    public class PageRequestTests
    {
        [Fact]
        public void WindowOpen_OpensTheAddressInThisSameView()
        {
            const string target = "https://cloud.example/popup";
            Window.Run("<title>QWeather</title><div id=root>opener</div><script>window.open('" + target + "');</script>", w =>
            {
                Window.Pump(() => w.Core.Source == target);
                Assert.Equal(target, w.Core.Source);
                Assert.Equal("🌐 " + target, w.Pill);
            });
        }

        [Fact]
        public void GeolocationRequest_IsAllowedForTheBundledPageOnly()
        {
            const string page = "<title>QWeather</title><div id=root>asking</div><script>" +
                "navigator.geolocation.getCurrentPosition(function () {}, function (error) { document.getElementById('root').textContent = 'code ' + error.code; });</script>";
            Window.Run(page, w =>
            {
                string root = null;
                // The result is JSON, so the text comes back quoted; "asking" means the error
                // callback has not yet run, since the stub posts its answer to the UI thread,
                // which Pump's DoEvents drains. Code 2 is what the stub answers for an allowed
                // request.
                Window.Pump(() => (root = w.Core.ExecuteScriptAsync("document.getElementById('root').textContent").Result) != "\"asking\"");
                Assert.Equal("\"code 2\"", root);

                // The same page on another site keeps the default handling, which the stand-in denies.
                w.Core.SetVirtualHostNameToFolderMapping("other.example", Bootstrap.WebRootDir, CoreWebView2HostResourceAccessKind.Allow);
                // Mapping the same web root under a second host serves an identical index.html
                // from another address.
                Assert.True(w.Navigates(() => w.Core.Navigate("https://other.example/index.html")));
                Window.Pump(() => (root = w.Core.ExecuteScriptAsync("document.getElementById('root').textContent").Result) != "\"asking\"");
                Assert.Equal("\"code 1\"", root);
            });
        }
    }
}
