using System.Drawing;

namespace TwoTile.Models;

/// <summary>
/// A cell within a grid.
/// </summary>
public record GridCell(int Index, int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Integer division rounds down, so a 101-pixel-wide cell at X=0 has its centre at 50.
    /// </summary>
    public Point Center => new(X + Width / 2, Y + Height / 2);
}
