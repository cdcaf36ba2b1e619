/*
 * Stand-in for the WebView2 control in Microsoft.Web.WebView2.WinForms of the Microsoft.Web.WebView2
 * package (see Core.cs). No browser renders here: the control draws the loaded page's title and
 * visible text, so a person and CapturePreviewAsync can see which page is shown.
 */
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp.Dom;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            ResizeRedraw = true;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        internal void Draw(Graphics g)
        {
            g.Clear(BackColor);
            IDocument document = CoreWebView2?.Document;
            if (document?.Body == null) return;
            string text = string.Join(" ", document.Body.Descendants<IText>()
                .Where(t => t.ParentElement?.LocalName != "script" && t.ParentElement?.LocalName != "style")
                .Select(t => t.Data.Trim())
                .Where(s => s.Length > 0));
            using (Font titleFont = new Font(Font.FontFamily, 16f, FontStyle.Bold))
            using (Brush brush = new SolidBrush(ForeColor))
            {
                g.DrawString(document.Title, titleFont, brush, new RectangleF(16, 16, Width - 32, 40));
                g.DrawString(text, Font, brush, new RectangleF(16, 64, Width - 32, Height - 80));
            }
        }
    }
}
