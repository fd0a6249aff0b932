namespace TwoTile.Models;

using System.Drawing;

/// <summary>
/// Basic information about a window.
/// </summary>
public record WindowInfo(
    nint Handle,
    string Title,
    string ClassName,
    Rectangle Bounds,
    int MinWidth = 0);
