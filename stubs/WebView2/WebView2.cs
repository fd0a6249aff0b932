// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2) on machines without Edge's WebView2
// runtime. It holds only what src/UI/HelpWindow.cs calls; a page given to NavigateToString is
// shown as plain text in a read-only text box.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
#pragma warning disable CS0067 // a plain-text page opens no window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        internal bool Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _text = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill
        };

        public WebView2() => Controls.Add(_text);

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string html)
        {
            var uri = "data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
            if (CoreWebView2.Navigate(uri))
                _text.Text = ToPlainText(html);
        }

        private static string ToPlainText(string html)
        {
            // White space folds as in HTML; a row or list item ends its line, other blocks a paragraph.
            var text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<(br|/li|/tr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(/p|/h[1-6]|/table|/ul|/ol|/pre|/blockquote|hr)\b[^>]*>", "\n\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            text = Regex.Replace(text, @" *\n *", "\n");
            return Regex.Replace(text, @"\n{3,}", "\n\n").Trim().Replace("\n", "\r\n");
        }
    }
}
