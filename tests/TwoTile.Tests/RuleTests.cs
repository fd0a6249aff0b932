/*
 * Pins down the pure rules of the tiler, each case building its inputs by hand. The rules covered
 * are how grid presets are reordered, sorted, shown and compared, how wildcard ignore rules and
 * special-width rules match, how grid modes are read and cells laid out, and how windows are
 * placed into cells. The expected rectangles follow from the cell arithmetic, and the comments
 * below trace those numbers.
 */
using System.Drawing;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.UI;
using Xunit;

namespace TwoTile.Tests;

/// <summary>The rules under grid settings, presets, exclusion and the arrangement.</summary>
public class RuleTests
{
    [Fact]
    public void PresetOrder_MoveSwapsWithANeighbourAndStopsAtTheEnds()
    {
        var a = new GridPreset("a", 0, 0);
        var b = new GridPreset("b", 0, 0);
        var c = new GridPreset("c", 0, 0);
        var presets = new List<GridPreset> { a, b, c };

        // A move that would leave the list returns false and keeps the order: the first element
        // cannot go up and the last cannot go down.
        Assert.False(GridPresetOrder.Move(presets, a, -1));
        Assert.False(GridPresetOrder.Move(presets, c, 1));
        // A legal move swaps the preset with its neighbour, so a at index 0 moved by +1 gives b,
        // a, c.
        Assert.True(GridPresetOrder.Move(presets, a, 1));
        Assert.Equal(new[] { b, a, c }, presets);
        Assert.True(GridPresetOrder.Move(presets, c, -1));
        Assert.Equal(new[] { b, c, a }, presets);
        // A step of 2 is rejected with an exception rather than a false return.
        Assert.Throws<ArgumentOutOfRangeException>(() => GridPresetOrder.Move(presets, a, 2));
    }

    [Fact]
    public void PresetOrder_SortPutsAutoFirstThenManualByRowsAndColumnsThenUnreadable()
    {
        var presets = new List<GridPreset>
        {
            new("3x2", 0, 0), new("bad", 0, 0), new("", 10, 0), new("2x1", 0, 0), new("", 0, 0), new("1x2", 0, 0), new("2", 5, 0)
        };

        GridPresetOrder.Sort(presets);

        // Auto presets (empty mode) come first, with left margin 0 ahead of 10 even though the 10
        // was listed earlier. Manual presets follow by rows, then columns: 2x1 has one row, so it
        // precedes 1x2 and 3x2, which have two. "2" sorts beside "2x1" because it reads as the
        // same grid, and "bad" does not parse, so it goes last.
        Assert.Equal(new[] { ("", 0), ("", 10), ("2x1", 0), ("2", 5), ("1x2", 0), ("3x2", 0), ("bad", 0) },
            presets.Select(p => (p.Mode, p.LeftMargin)));
    }

    [Fact]
    public void PresetDisplay_ShowsTheAutoGridAndOnlyPositiveMargins()
    {
        // An empty mode shows the auto label with the current auto grid in parentheses, followed
        // by each margin above zero.
        Assert.Equal("自動（3x2） L20/R30", GridPresetDisplayFormatter.Format("", "3x2", 20, 30));
        // With no auto grid known the label stands alone, and zero margins add nothing.
        Assert.Equal("自動", GridPresetDisplayFormatter.Format(new GridPreset("", 0, 0), null!));
        // A negative left margin is dropped like zero, and for a manual mode the auto grid
        // argument plays no part.
        Assert.Equal("2x1 R5", GridPresetDisplayFormatter.Format("2x1", "3x2", -4, 5));
        // The mode text is shown as stored, not normalized, so x2 does not become 1x2.
        Assert.Equal("x2 L7", GridPresetDisplayFormatter.Format(new GridPreset("x2", 7, 0), ""));
    }

    [Fact]
    public void PresetMatches_ComparesNormalizedModesAndBothMargins()
    {
        // 2 and 2x1 normalize to the same mode, so only the margins can tell them apart.
        Assert.True(new GridPreset("2", 10, 20).Matches("2x1", 10, 20));
        Assert.True(new GridPreset("x3", 0, 0).Matches("1x3", 0, 0));
        Assert.True(new GridPreset("", 0, 0).Matches("", 0, 0));
        // Same mode and left margin but a different right margin is enough to fail.
        Assert.False(new GridPreset("2", 10, 20).Matches("2x1", 10, 0));
        // The empty auto mode is not equal to 0, even though 0 parses to no grid.
        Assert.False(new GridPreset("", 0, 0).Matches("0", 0, 0));
    }

    /// <summary>
    /// Matching ignores case, and a star matches any run of characters, including none. A pattern
    /// without stars must cover the whole input, and pieces between stars must appear in order, so
    /// p*N fails. An empty pattern matches anything.
    /// </summary>
    [Theory]
    [InlineData("Notepad", "*", true)]
    [InlineData("Notepad", "", true)]
    [InlineData("Notepad", "note*", true)]
    [InlineData("Notepad", "*PAD", true)]
    [InlineData("Notepad", "*tep*", true)]
    [InlineData("Notepad", "N*p*d", true)]
    [InlineData("Notepad", "notepad", true)]
    [InlineData("Notepad", "note", false)]
    [InlineData("Notepad", "*x*", false)]
    [InlineData("Notepad", "p*N", false)]
    public void WildcardMatch_SupportsStarsAnywhereIgnoringCase(string input, string pattern, bool expected) =>
        Assert.Equal(expected, WindowFilter.WildcardMatch(input, pattern));

    [Fact]
    public void Filter_NeedsBothPatternsAndTheFirstSpecialWidthRuleWins()
    {
        var config = new AppConfig();
        // An ignore rule holds a title pattern and a class pattern and applies only when both
        // match; chrome still matches Chrome because case is ignored.
        config.IgnoreRules.Add(new WindowRule("Editor*", "Chrome"));
        config.SpecialWidthRules.Add(new SpecialWidthRule("*", "Term", 700));
        config.SpecialWidthRules.Add(new SpecialWidthRule("main", "Term", 900));
        var filter = new WindowFilter(config);

        Assert.True(filter.IsIgnoredByRule("Editor - a", "chrome"));
        Assert.False(filter.IsIgnoredByRule("Editor - a", "Firefox"));
        // Both width rules match main/Term, and the catch-all listed first wins with 700, not 900;
        // with no matching rule the width is 0.
        Assert.Equal(700, filter.GetSpecialWidth("main", "Term"));
        Assert.Equal(0, filter.GetSpecialWidth("main", "Other"));
    }

    [Fact]
    public void GridLayout_ReadsModesAndChoosesTheSmallestAutoGridThatFits()
    {
        // A bare column count or a missing side is filled with 1: 2 and 2x become 2x1, and x3
        // becomes 1x3.
        Assert.Equal("2x1", GridLayout.NormalizeMode("2"));
        Assert.Equal("2x1", GridLayout.NormalizeMode("2x"));
        Assert.Equal("1x3", GridLayout.NormalizeMode("x3"));
        Assert.Equal((3, 2), GridLayout.ParseMode("3x2"));
        // An unreadable mode parses to (0, 0), whether it has a zero count, a third part or a
        // non-number.
        Assert.Equal((0, 0), GridLayout.ParseMode("0"));
        Assert.Equal((0, 0), GridLayout.ParseMode("2x3x4"));
        Assert.Equal((0, 0), GridLayout.ParseMode("ax2"));
        Assert.Equal((3, 1), GridLayout.CalculateAutoGridSize(1920, 1080, 800, 1440, 5, 4));
        // With room to spare the result equals the last two arguments.
        Assert.Equal((5, 4), GridLayout.CalculateAutoGridSize(9000, 9000, 100, 100, 5, 4));

        // Columns come before rows and cells are numbered row by row. The area from x 100 to 1100
        // and 600 high gives cells 333 by 300, so cell 4 is row 1, column 1, at x 100 + 333 = 433
        // and y 300.
        var cells = GridLayout.DefineGrid(100, 0, 1100, 600, 3, 2);
        Assert.Equal(6, cells.Length);
        Assert.Equal(new GridCell(4, 433, 300, 333, 300), cells[4]);
    }

    [Fact]
    public void Arrangement_FillsNearestCellsAndTrimsAroundAPinnedWindow()
    {
        // Two cells, spanning x 0 to 500 and x 500 to 1000.
        var cells = GridLayout.DefineGrid(0, 0, 1000, 500, 2, 1);
        var right = new WindowInfo(1, "right", "", new Rectangle(700, 100, 200, 200));
        var left = new WindowInfo(2, "left", "", new Rectangle(50, 100, 200, 200));
        var extra = new WindowInfo(3, "extra", "", new Rectangle(0, 0, 10, 10));

        // Each window takes the cell nearest to it: right at x 700 gets the right cell, and left
        // at x 50 gets the left one. Results follow the input order, and the third window, with no
        // cell left, gets no rectangle.
        var plain = WindowArranger.CalculateArrangement(new[] { right, left, extra }, cells, false, 0, 1000);
        Assert.Equal(new[] { new Rectangle(500, 0, 500, 500), new Rectangle(0, 0, 500, 500) }, plain);

        // With the flag set, the first window goes to cell 0 whatever its position.
        var topLeft = WindowArranger.CalculateArrangement(new[] { right, left }, cells, true, 0, 1000);
        Assert.Equal(new Rectangle(0, 0, 500, 500), topLeft[0]);

        var overlapping = new WindowInfo(1, "pinned", "", new Rectangle(400, 100, 400, 300));
        // With one pinned window, it keeps its own bounds from x 400 to 800. The other window's
        // left cell is cut at x 400 so the two do not overlap, giving width 400.
        var pinned = WindowArranger.CalculateArrangement(new[] { overlapping, left }, cells, false, 1, 1000);
        Assert.Equal(overlapping.Bounds, pinned[0]);
        Assert.Equal(new Rectangle(0, 0, 400, 500), pinned[1]);
    }

    [Fact]
    public void Arrangement_GrowsToTheMinimumWidthAroundTheCentreWithinTheScreen()
    {
        // Cell 0 at x 100, 300 wide and 400 high, with a minimum width of 500 on a screen from 0
        // to 1000.
        var cell = new GridCell(0, 100, 0, 300, 400);
        // The centre stays at 250, so a 500-wide window runs from 0 to 500.
        Assert.Equal(new Rectangle(0, 0, 500, 400), WindowArranger.AdjustForTerritories(500, cell, Array.Empty<Rectangle>(), 0, 1000));
        // At x 900 the centre is 1050, and the span 800 to 1300 passes the screen edge, so it is
        // shifted back to end at 1000 and start at 500.
        Assert.Equal(new Rectangle(500, 0, 500, 400), WindowArranger.AdjustForTerritories(500, cell with { X = 900 }, Array.Empty<Rectangle>(), 0, 1000));
    }

    [Fact]
    public void Exchange_SendsTheFirstWindowToItsSecondNearestCell()
    {
        // Three 300-wide cells, with the two windows sitting on cells 0 and 1.
        var cells = GridLayout.DefineGrid(0, 0, 900, 300, 3, 1);
        var first = new WindowInfo(1, "a", "", new Rectangle(0, 0, 300, 300));
        var second = new WindowInfo(2, "b", "", new Rectangle(300, 0, 300, 300));

        // The first window's nearest cell is its own, so it goes to the next nearest, cell 1, and
        // the second window takes the freed cell 0: the pair swap.
        Assert.Equal(new[] { new Rectangle(300, 0, 300, 300), new Rectangle(0, 0, 300, 300) },
            WindowArranger.CalculateExchange(new[] { first, second }, cells, 900));
        // With one cell there is no second choice, and the window gets the only cell.
        Assert.Equal(new[] { new Rectangle(0, 0, 900, 300) },
            WindowArranger.CalculateExchange(new[] { first }, GridLayout.DefineGrid(0, 0, 900, 300, 1, 1), 900));
    }
}
