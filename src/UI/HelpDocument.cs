/*
 * Loads three embedded Markdown resources and renders them into one HTML body, with id anchors
 * placed before the terms and the third-party notices. After parsing, autolinks become plain text
 * and ordinary links are rewritten: links to the bundled files become in-page anchors, and the
 * others are flattened into their text. IsAllowedNavigation tells the hosting window which URIs
 * may load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TwoTile.UI;

/// <summary>ヘルプウィンドウに表示する文書群の構成(純粋ロジック。UI/OS非依存)。</summary>
internal static class HelpDocument
{
    public const string ManualResource = "TwoTile.Resources.user_manual.md";
    public const string TermsResource = "TwoTile.Resources.terms.md";
    public const string NoticesResource = "TwoTile.Resources.third_party_notices.md";
    public const string TermsAnchor = "terms";
    public const string NoticesAnchor = "third-party-notices";

    public static string LoadEmbedded(string resourceName)
    {
        using var stream = typeof(HelpDocument).Assembly.GetManifestResourceStream(resourceName);
        // A missing resource yields a Markdown error page instead of an exception, so the rest of
        // the help still renders.
        if (stream is null) return $"# エラー\n\n{resourceName} が見つかりませんでした。";
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// File names are compared case-insensitively, so "Terms.md" and "terms.md" both map to the
    /// "#terms" anchor.
    /// </summary>
    private static readonly Dictionary<string, string> BundledDocumentAnchors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["terms.md"] = "#" + TermsAnchor,
            ["third_party_notices.md"] = "#" + NoticesAnchor,
        };

    /// <summary>
    /// 同梱文書へのリンクをヘルプ内アンカーへ書き換える。
    /// それ以外のリンクはテキスト化し、外部 URL は括弧書きで併記する。
    /// </summary>
    private static void RewriteLink(LinkInline link)
    {
        string url = link.Url ?? "";
        if (url.StartsWith('#')) return; // アンカーリンク(#terms 等)はそのまま

        // The fragment and query are cut off before the file name is taken; "../terms.md?x=1#a"
        // becomes "terms.md".
        string doc = Path.GetFileName(url.Split('#', '?')[0]);
        // A URL containing "://" is never treated as a bundled file, even when its last segment is
        // "terms.md".
        if (!url.Contains("://") && BundledDocumentAnchors.TryGetValue(doc, out string? anchor))
        {
            link.Url = anchor;
            return;
        }

        // リンクの表示テキストを抽出
        string linkText = string.Concat(link.Descendants<LiteralInline>()
            .Select(l => l.Content.ToString()));

        // 子要素をリンク自体の前に移動 ([テキスト](url) → テキスト（url）形式)
        foreach (var child in link.ToList())
        {
            child.Remove();
            link.InsertBefore(child);
        }

        // An absolute URL is appended in full-width parentheses after the text only when it
        // differs from that text, so a bare URL used as its own label is not repeated.
        if (url.Contains("://") && linkText != url)
        {
            link.InsertBefore(new LiteralInline("（" + url + "）"));
        }
        link.Remove();
    }

    /// <summary>
    /// 文書群を単一の HTML 本文にレンダリングする。
    /// 自動リンク・リンクはテキスト化またはヘルプ内アンカーへ書き換えるため、ヘルプ WebView のアプリ外ナビゲーションを抑止できる。
    /// </summary>
    public static string BuildBodyHtml(string manual, string terms, string notices)
    {
        // The two divs supply the targets for the rewritten "#terms" and "#third-party-notices"
        // links; a horizontal rule separates the terms from the notices.
        string combined = new StringBuilder()
            .Append(manual)
            .Append("\n\n")
            .Append("<div id=\"" + TermsAnchor + "\"></div>\n\n")
            .Append(terms)
            .Append("\n\n---\n\n")
            .Append("<div id=\"" + NoticesAnchor + "\"></div>\n\n")
            .Append(notices)
            .Append('\n')
            .ToString();

        MarkdownPipeline pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions() // テーブル・コードブロック等
            .UseEmojiAndSmiley(true) // :white_check_mark: 等を絵文字へ変換
            .Build();

        var document = Markdown.Parse(combined, pipeline);

        // 自動リンクはリテラル置換でプレーンテキスト化する
        foreach (var autolink in document.Descendants<AutolinkInline>().ToList())
        {
            // The copy made by ToList lets nodes be replaced while the tree is walked; each
            // autolink becomes its bare URL as text.
            autolink.ReplaceBy(new LiteralInline(autolink.Url));
        }

        // リンクを書き換え (同梱ファイル指定での外部起動を防ぐ)
        foreach (var link in document.Descendants<LinkInline>().ToList()) RewriteLink(link);
        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        // Setup registers the pipeline's extension renderers, so tables and emoji render the same
        // way they were parsed.
        pipeline.Setup(renderer);
        renderer.Render(document);
        writer.Flush();

        return writer.ToString();
    }

    /// <summary>ヘルプウィンドウが許可するナビゲーションかを判定する。</summary>
    public static bool IsAllowedNavigation(string uri)
        => uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
        || uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase);
}
