using System.Drawing;

namespace TwoTile.Services;

/// <summary>The top-level windows found by one enumeration, topmost first.</summary>
public record WindowEnumerationResult(bool IsSuccess, IReadOnlyList<nint> Handles);

/// <summary>
/// What one probe read from a window; only Status is meaningful unless it is Success.
/// </summary>
public record WindowProbeResult(
    WindowProbeStatus Status,
    bool IsVisible = false,
    bool IsIconic = false,
    nint Parent = 0,
    bool IsOnPrimaryMonitor = false,
    string Title = "",
    string ClassName = "",
    int Style = 0,
    int ExtendedStyle = 0,
    Rectangle Bounds = default);
