// Stand-in for Microsoft.Web.WebView2.WinForms (a renderer that cannot run here): the control shows
// the local address where the stand-in Core serves the page; see Core.cs.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Label note = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Text = "WebView2 stand-in" };
        public WebView2() { Controls.Add(note); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public double ZoomFactor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                note.Text = "WebView2 stand-in: open " + CoreWebView2.Address + "/ in Chromium";
            }
            return Task.FromResult(0);
        }
    }
}
