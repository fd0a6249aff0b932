using TwoTile.Core;

namespace TwoTile.Models;

/// <summary>
/// A saved grid mode with its margins; an empty mode is the automatic grid.
/// </summary>
public record GridPreset(string Mode, int LeftMargin, int RightMargin)
{
    /// <summary>
    /// Modes are compared after normalizing, so "2" and "2x1" are the same preset.
    /// </summary>
    public bool Matches(string mode, int leftMargin, int rightMargin) =>
        GridLayout.NormalizeMode(Mode) == GridLayout.NormalizeMode(mode) &&
        LeftMargin == leftMargin &&
        RightMargin == rightMargin;
}
