/*
 * Hosts the help text in a WebView2 that is created in the constructor but initialized
 * asynchronously when the form loads. Initialization creates a WebView2 environment whose user
 * data folder is under LocalApplicationData, then attaches navigation and new-window handlers once
 * the core exists. It then loads the HTML body built by HelpDocument, wrapped in a styled page by
 * WrapHtml, through NavigateToString. Any exception during this sequence is caught and shown in an
 * error dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TwoTile.Core;

namespace TwoTile.UI;

public class HelpWindow : ScaledForm
{
    /// <summary>
    /// Docked to fill the form; its CoreWebView2 can be used only after EnsureCoreWebView2Async has
    /// completed in InitializeAsync.
    /// </summary>
    private WebView2 _webView;

    public HelpWindow()
    {
        Text = $"{AppInfo.AppName} ユーザマニュアル";
        Size = new Size(1000, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppInfo.AppIcon;

        _webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_webView);

        // The async lambda is not awaited by the form, so InitializeAsync catches its own
        // exceptions to keep failures from escaping the Load handler.
        Load += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // WebView2 のユーザーデータは LocalApplicationData 配下に作る。
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TwoTile", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            // The core must exist before the handlers below are attached and before
            // NavigateToString is called, which is why these steps run in this order.
            await _webView.EnsureCoreWebView2Async(env);

            // ヘルプ内の文書はすべて data: と about:blank だけで解決できる。
            // それ以外へのナビゲーションは拒否する。
            _webView.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // The rule comes from HelpDocument.IsAllowedNavigation: only URIs starting with
                // data: or about:blank, in any letter case, are allowed through.
                if (!HelpDocument.IsAllowedNavigation(e.Uri))
                {
                    e.Cancel = true;
                }
            };
            // 新しいウィンドウを開く要求はすべて抑止する。
            _webView.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; };

            // The three resources are loaded in the order that BuildBodyHtml expects (manual,
            // terms, notices), and missing ones come back as error pages.
            string body = HelpDocument.BuildBodyHtml(
                HelpDocument.LoadEmbedded(HelpDocument.ManualResource),
                HelpDocument.LoadEmbedded(HelpDocument.TermsResource),
                HelpDocument.LoadEmbedded(HelpDocument.NoticesResource));

            _webView.NavigateToString(WrapHtml(body));
        }
        catch (Exception ex)
        {
            // The exception message is added after the fixed text, and the window stays open with
            // an empty view.
            MessageBox.Show("WebView2 の初期化に失敗しました。Edge ブラウザがインストールされているか確認してください。\n\n詳細: " + ex.Message,
                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>レンダリングした文書群を配信用の HTML で包む(外観のみで挙動に影響しない)。</summary>
    private static string WrapHtml(string contentHtml)
        => $@"
<!DOCTYPE html>
<html lang=""ja"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        :root {{
            --bg-color: #ffffff;
            --text-color: #333333;
            --header-color: #2c3e50;
            --border-color: #eeeeee;
            --code-bg: #f5f5f5;
            --link-color: #3498db;
        }}

        @media (prefers-color-scheme: dark) {{
            :root {{
                --bg-color: #1a1a1a;
                --text-color: #e0e0e0;
                --header-color: #569cd6;
                --border-color: #333333;
                --code-bg: #2d2d2d;
                --link-color: #4da3ff;
            }}
        }}

        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, 'Meiryo', sans-serif;
            line-height: 1.7;
            color: var(--text-color);
            background-color: var(--bg-color);
            max-width: 900px;
            margin: 0 auto;
            padding: 40px 30px;
        }}

        h1, h2, h3 {{
            color: var(--header-color);
            border-bottom: 1px solid var(--border-color);
            padding-bottom: 10px;
            margin-top: 2em;
        }}

        h1:first-child {{
            margin-top: 0;
        }}

        a {{
            color: var(--link-color);
            text-decoration: none;
        }}

        a:hover {{
            text-decoration: underline;
        }}

        pre {{
            background-color: var(--code-bg);
            padding: 16px;
            border-radius: 8px;
            overflow-x: auto;
            border: 1px solid var(--border-color);
        }}

        code {{
            font-family: 'Cascadia Code', 'Consolas', 'Monaco', monospace;
            background-color: var(--code-bg);
            padding: 0.2em 0.4em;
            border-radius: 4px;
        }}

        pre code {{
            padding: 0;
            background-color: transparent;
        }}

        table {{
            border-collapse: collapse;
            width: 100%;
            margin: 25px 0;
        }}

        th, td {{
            border: 1px solid var(--border-color);
            padding: 12px;
            text-align: left;
        }}

        th {{
            background-color: var(--code-bg);
            font-weight: bold;
        }}

        blockquote {{
            margin: 20px 0;
            padding: 10px 20px;
            border-left: 5px solid var(--link-color);
            background-color: var(--code-bg);
        }}

        hr {{
            border: 0;
            border-top: 1px solid var(--border-color);
            margin: 40px 0;
        }}

        .footer {{
            margin-top: 60px;
            padding-top: 20px;
            border-top: 1px solid var(--border-color);
            text-align: center;
            font-size: 0.9em;
            color: #888;
        }}
    </style>
</head>
<body>
    {contentHtml}
    <div class=""footer"">
        Done with TwoTile.
    </div>
</body>
</html>";
}
