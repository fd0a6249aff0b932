namespace TwoTile.Models;

/// <summary>
/// The settings stored in config.json; a new instance holds the same defaults that
/// ConfigService.Normalize fills in.
/// </summary>
public class AppConfig
{
    public string Mode { get; set; } = "";
    public string MaxNGrid { get; set; } = "5x4";
    public string MaxGridSize { get; set; } = "1280x1440";
    public List<WindowRule> IgnoreRules { get; set; } = new();
    public List<SpecialWidthRule> SpecialWidthRules { get; set; } = new();
    public List<GridPreset> Presets { get; set; } = new()
    {
        new GridPreset("", 0, 0),
        new GridPreset("1x1", 0, 0)
    };
    public bool IsActiveToTopLeft { get; set; }
    public bool IsPinInPlace { get; set; }
    public bool StartWithWindows { get; set; }
    public int AdditionalLeftMargin { get; set; }
    public int AdditionalRightMargin { get; set; }
}
