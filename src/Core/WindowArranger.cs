using System;
using System.Drawing;
using TwoTile.Models;

namespace TwoTile.Core;

public class WindowArranger
{
    public static double Distance(Point windowCenter, Point gridCenter)
    {
        double dx = gridCenter.X - windowCenter.X;
        double dy = gridCenter.Y - windowCenter.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns -1 when every cell is used. On equal distances the lower index wins because the
    /// comparison is strict.
    /// </summary>
    public static int SearchNearestGrid(Point windowCenter, GridCell[] cells, bool[] used)
    {
        double minDist = double.MaxValue;
        int minIdx = -1;
        for (int j = 0; j < cells.Length; j++)
        {
            if (used[j]) continue;
            double d = Distance(windowCenter, cells[j].Center);
            if (d < minDist)
            {
                minDist = d;
                minIdx = j;
            }
        }
        return minIdx;
    }

    /// <summary>
    /// Searches for the grid placement of a window.
    /// If isActiveToTopLeft is true, the first window goes to the first free grid.
    /// Otherwise, assigns the window to the nearest free grid.
    /// </summary>
    public static int SearchGrid(int windowIndex, Point windowCenter, GridCell[] cells, bool[] used, bool isActiveToTopLeft)
    {
        // Only the window at index 0 (the active one) takes the first free cell in row-major
        // order; every other window, and this one when the flag is off, takes the nearest free
        // cell.
        if (isActiveToTopLeft && windowIndex == 0)
        {
            for (int j = 0; j < cells.Length; j++)
            {
                if (!used[j]) return j;
            }
            return -1;
        }
        return SearchNearestGrid(windowCenter, cells, used);
    }

    /// <summary>
    /// If the point lies inside the territory,
    /// returns the distance from x to the territory's right edge; otherwise 0.
    /// </summary>
    public static int RightMarginInTerritory(int x, int y, Rectangle territory)
    {
        // The bounds are exclusive, so a point lying on an edge counts as outside and yields 0.
        if (x > territory.Left && x < territory.Right && y > territory.Top && y < territory.Bottom)
            return territory.Right - x;
        return 0;
    }

    /// <summary>
    /// If the point lies inside the territory,
    /// returns the distance from the territory's left edge to x; otherwise 0.
    /// </summary>
    public static int LeftMarginInTerritory(int x, int y, Rectangle territory)
    {
        if (x > territory.Left && x < territory.Right && y > territory.Top && y < territory.Bottom)
            return x - territory.Left;
        return 0;
    }

    /// <summary>
    /// Adjusts the distribution boundary line and returns the window rectangle,
    /// considering other windows already assigned to the cell.
    /// </summary>
    public static Rectangle AdjustForTerritories(
        int minWidth,
        GridCell cell,
        Rectangle[] territories,
        int currentIndex,
        int screenWidth)
    {
        int x = cell.X;
        int width = cell.Width;
        int y = cell.Y;
        int height = cell.Height;
        // Overlaps are tested only along the cell's horizontal midline, so other windows can only
        // trim the width, never the height.
        int midY = y + height / 2;

        // Only earlier windows' territories are checked, so placement order decides which window
        // gives way.
        for (int j = 0; j < currentIndex; j++)
        {
            int leftOverlap = RightMarginInTerritory(x, midY, territories[j]);
            if (leftOverlap > 0)
            {
                x += leftOverlap;
                width -= leftOverlap;
            }
            // Uses the x already moved by the left trim, so the right edge tested is x + width
            // after that trim.
            int rightOverlap = LeftMarginInTerritory(x + width, midY, territories[j]);
            if (rightOverlap > 0)
            {
                width -= rightOverlap;
            }
        }

        // A width squeezed below zero is replaced with a fixed 100 pixels.
        if (width < 0)
            width = 100;

        // Growing to the minimum width keeps the window centred: a width of 300 with minimum 500
        // moves x left by 100.
        if (minWidth > 0 && width < minWidth)
        {
            x -= (minWidth - width) / 2;
            width = minWidth;
        }

        // The right edge is clamped first and then the left, so a window wider than the screen
        // ends up at x=0.
        x = Math.Min(x, screenWidth - width);
        x = Math.Max(x, 0);

        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Assigns each window to a grid cell and returns the resulting rectangles.
    /// </summary>
    /// <param name="pinnedHandle">Window handle that is pinned to its original position (nint.Zero if no pinned window).</param>
    public static Rectangle[] CalculateArrangement(
        WindowInfo[] windows,
        GridCell[] cells,
        bool isActiveToTopLeft,
        nint pinnedHandle,
        int screenWidth)
    {
        // Windows beyond the cell count are left out of the result, so results can be shorter than
        // windows.
        var nW = Math.Min(cells.Length, windows.Length);
        var territories = new Rectangle[nW];
        var used = new bool[cells.Length];
        var results = new Rectangle[nW];

        for (int i = 0; i < nW; i++)
        {
            var win = windows[i];
            var windowCenter = new Point(
                win.Bounds.X + win.Bounds.Width / 2,
                win.Bounds.Y + win.Bounds.Height / 2);

            // The pinned window still takes a cell so no other window lands on it, and its current
            // bounds become a territory that later windows are trimmed around.
            if (pinnedHandle != IntPtr.Zero && win.Handle == pinnedHandle)
            {
                // Reserve the nearest grid but don't adjust the window
                int gridIndex = SearchGrid(i, windowCenter, cells, used, isActiveToTopLeft);
                if (gridIndex >= 0)
                    used[gridIndex] = true;
                territories[i] = win.Bounds;
                results[i] = win.Bounds;
            }
            else
            {
                int gridIndex = SearchGrid(i, windowCenter, cells, used, isActiveToTopLeft);
                if (gridIndex >= 0)
                {
                    used[gridIndex] = true;
                    var adjusted = AdjustForTerritories(win.MinWidth, cells[gridIndex], territories, i, screenWidth);
                    territories[i] = adjusted;
                    results[i] = adjusted;
                }
                else
                {
                    // With no free cell the window keeps its bounds. Its territory stays empty, so
                    // it never trims later windows.
                    results[i] = win.Bounds;
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Manual exchange algorithm:
    /// Windows[0] goes to the grid second-nearest to its own position.
    /// Each subsequent window goes to their own nearest free grid.
    /// </summary>
    public static Rectangle[] CalculateExchange(
        WindowInfo[] windows,
        GridCell[] cells,
        int screenWidth)
    {
        // nW is never greater than cells.Length, so each later window always finds a free cell and
        // idx is never -1.
        var nW = Math.Min(cells.Length, windows.Length);
        if (nW == 0) return Array.Empty<Rectangle>();

        var territories = new Rectangle[nW];
        var used = new bool[cells.Length];
        var results = new Rectangle[nW];

        // The first window skips the grid nearest to its own position and takes the next nearest
        // (exchanging places with whichever window occupies that cell).
        var win0 = windows[0];
        var windowCenter = new Point(
            win0.Bounds.X + win0.Bounds.Width / 2,
            win0.Bounds.Y + win0.Bounds.Height / 2);
        int nearestIdx = SearchNearestGrid(windowCenter, cells, used);
        // The nearest cell is blocked only briefly so the second search finds the runner-up. With
        // a single cell, gridIdx falls back to that cell.
        used[nearestIdx] = true;
        int gridIdx = SearchNearestGrid(windowCenter, cells, used);
        if (gridIdx < 0)
            gridIdx = nearestIdx;
        // Freeing it lets a later window, usually the one from the target cell, move into window
        // 0's old cell; together this is the swap.
        used[nearestIdx] = false; // Unreserve so other windows can use it
        used[gridIdx] = true;
        var adjusted0 = AdjustForTerritories(win0.MinWidth, cells[gridIdx], territories, 0, screenWidth);
        territories[0] = adjusted0;
        results[0] = adjusted0;

        // Windows[1..nW-1] go to each of their nearest grids
        for (int i = 1; i < nW; i++)
        {
            var win = windows[i];
            var center = new Point(
                win.Bounds.X + win.Bounds.Width / 2,
                win.Bounds.Y + win.Bounds.Height / 2);
            int idx = SearchNearestGrid(center, cells, used);
            used[idx] = true;
            var adjusted = AdjustForTerritories(win.MinWidth, cells[idx], territories, i, screenWidth);
            territories[i] = adjusted;
            results[i] = adjusted;
        }

        return results;
    }
}
