/*
 * Stand-in for the WebView2 Windows Forms control (Microsoft.Web.WebView2.WinForms.WebView2). It
 * hosts the stand-in engine of CoreWebView2.cs and, having no page renderer, paints the current
 * document's title, address and text so the window shows what is loaded.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        string text = "";
        public WebView2() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true); }

        public CoreWebView2? CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => BackColor; set { BackColor = value; Invalidate(); } }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 != null) return;
            environment ??= await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = new CoreWebView2(environment, Show);
        }

        void Show(string t)
        {
            text = t;
            if (IsHandleCreated) BeginInvoke(new Action(Invalidate)); else Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var fg = BackColor.GetBrightness() < 0.5 ? Color.Gainsboro : Color.FromArgb(30, 30, 30);
            using var b = new SolidBrush(fg);
            e.Graphics.DrawString(text, Font, b, new RectangleF(16, 16, Math.Max(10, Width - 32), Math.Max(10, Height - 32)));
        }
    }
}
