using System;
using TwoTile.Models;

namespace TwoTile.Core;

/// <summary>
/// Grid layout calculations.
/// </summary>
public class GridLayout
{
    /// <summary>
    /// Normalizes a grid mode value.
    /// "2x" → "2x1", "x3" → "1x3", "2" → "2x1", "2x3" → "2x3", "0" → "0"
    /// </summary>
    public static string NormalizeMode(string mode)
    {
        // Null, empty and "0" come back unchanged, so callers must handle null themselves.
        if (string.IsNullOrEmpty(mode) || mode == "0")
            return mode;
        if (mode.StartsWith('x'))
            return "1" + mode;
        if (mode.EndsWith('x'))
            return mode + "1";
        // A bare number means that many columns in one row: "3" becomes "3x1".
        if (!mode.Contains('x'))
            return mode + "x1";
        return mode;
    }

    /// <summary>
    /// Parses a grid mode string like "2x3" into (nX, nY) where mode defines nX columns × nY rows.
    /// Returns (0, 0) for the auto mode (0).
    /// </summary>
    public static (int nX, int nY) ParseMode(string mode)
    {
        var normalized = NormalizeMode(mode);
        if (string.IsNullOrEmpty(normalized) || normalized == "0")
            return (0, 0);

        var parts = normalized.Split('x');
        // Input such as "2x3x4" or "ax2" falls back to (0, 0), the same value as auto mode.
        if (parts.Length == 2 &&
            int.TryParse(parts[0], out var a) &&
            int.TryParse(parts[1], out var b))
        {
            return (a, b);
        }

        return (0, 0);
    }

    /// <summary>
    /// Auto-calculates the grid size so that each cell's width and height
    /// do not exceed the specified maxima.
    /// Returns (nX, nY).
    /// </summary>
    public static (int nX, int nY) CalculateAutoGridSize(
        int workWidth, int workHeight, int maxGridWidth, int maxGridHeight, int maxNX, int maxNY)
    {
        int nX = 1;
        // Picks the smallest column count whose rounded-up cell width fits; e.g. 1920/800 gives 3
        // (ceil 640). If none fits, maxNX is used anyway. A maxNX below 1 leaves nX at 1.
        for (int i = 1; i <= maxNX; i++)
        {
            nX = i;
            if ((int)Math.Ceiling((double)workWidth / i) <= maxGridWidth) break;
        }

        int nY = 1;
        for (int i = 1; i <= maxNY; i++)
        {
            nY = i;
            if ((int)Math.Ceiling((double)workHeight / i) <= maxGridHeight) break;
        }

        return (nX, nY);
    }

    /// <summary>
    /// Defines grid cells within the given work area.
    /// </summary>
    public static GridCell[] DefineGrid(
        int leftMargin, int upperMargin,
        int screenWidth, int screenHeight,
        int nX, int nY)
    {
        int gridWidthSpan = screenWidth - leftMargin;
        int gridHeightSpan = screenHeight - upperMargin;
        // nX and nY must be nonzero. The leftover pixels from integer division stay unused at the
        // right and bottom; e.g. a span of 1000 over 3 gives 333 each and 1 spare.
        int cellWidth = gridWidthSpan / nX;
        int cellHeight = gridHeightSpan / nY;

        var cells = new GridCell[nX * nY];
        int idx = 0;
        // Cells are row-major, so index = row * nX + column, with index 0 at the top left.
        for (int j = 0; j < nY; j++)
        {
            for (int i = 0; i < nX; i++)
            {
                cells[idx] = new GridCell(
                    Index: idx,
                    X: leftMargin + cellWidth * i,
                    Y: upperMargin + cellHeight * j,
                    Width: cellWidth,
                    Height: cellHeight);
                idx++;
            }
        }
        return cells;
    }

    public GridCell[] Cells { get; internal set; } = Array.Empty<GridCell>();
}
