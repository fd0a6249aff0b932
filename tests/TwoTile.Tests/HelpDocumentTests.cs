using TwoTile.UI;
using Xunit;

namespace TwoTile.Tests;

public class HelpDocumentTests
{
    [Theory]
    [InlineData(HelpDocument.ManualResource)]
    [InlineData(HelpDocument.TermsResource)]
    [InlineData(HelpDocument.NoticesResource)]
    public void EachBundledDocumentLoads(string resource)
    {
        var text = HelpDocument.LoadEmbedded(resource);
        Assert.StartsWith("# ", text);
        Assert.DoesNotContain("見つかりませんでした", text);
    }

    [Fact]
    public void BuildBodyHtml_PointsBundledLinksAtAnchorsAndTurnsOtherLinksIntoText()
    {
        var html = HelpDocument.BuildBodyHtml(
            "[規約](terms.md) [通知](Third_Party_Notices.md#x) [外部](https://example.com/a) <https://example.com/b> [上へ](#top)",
            "T", "N");

        Assert.Contains("<a href=\"#terms\">規約</a>", html);
        Assert.Contains("<a href=\"#third-party-notices\">通知</a>", html);
        Assert.Contains("外部（https://example.com/a）", html);
        Assert.Contains("https://example.com/b", html);
        Assert.DoesNotContain("href=\"https:", html);
        Assert.Contains("<a href=\"#top\">上へ</a>", html);
        Assert.Contains("<div id=\"terms\"></div>", html);
        Assert.Contains("<div id=\"third-party-notices\"></div>", html);
    }

    [Fact]
    public void IsAllowedNavigation_AdmitsOnlyDataAndAboutBlank()
    {
        Assert.True(HelpDocument.IsAllowedNavigation("data:text/html;base64,AAAA"));
        Assert.True(HelpDocument.IsAllowedNavigation("about:blank"));
        Assert.False(HelpDocument.IsAllowedNavigation("https://example.com/"));
        Assert.False(HelpDocument.IsAllowedNavigation("file:///c:/terms.md"));
    }
}
