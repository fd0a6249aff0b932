using TwoTile.Models;
using TwoTile.Services;
using Xunit;

namespace TwoTile.Tests;

public class ConfigServiceTests
{
    private static ConfigService Loaded(string path)
    {
        var service = new ConfigService(path);
        service.Load();
        return service;
    }

    [Fact]
    public void SaveAndLoad_RoundTripsEverySetting()
    {
        var path = Desktop.TempConfig();
        var saved = new ConfigService(path);
        var c = saved.Current;
        c.Mode = "3x2";
        c.MaxNGrid = "4x3";
        c.MaxGridSize = "900x800";
        c.IgnoreRules.Add(new WindowRule("a*", "B"));
        c.SpecialWidthRules.Add(new SpecialWidthRule("*c", "*", 700));
        c.Presets.Add(new GridPreset("2", 10, 20));
        c.IsActiveToTopLeft = c.IsPinInPlace = c.StartWithWindows = true;
        c.AdditionalLeftMargin = 30;
        c.AdditionalRightMargin = 40;
        saved.Save();

        var l = Loaded(path).Current;

        Assert.Equal(("3x2", "4x3", "900x800"), (l.Mode, l.MaxNGrid, l.MaxGridSize));
        Assert.Equal(c.IgnoreRules, l.IgnoreRules);
        Assert.Equal(c.SpecialWidthRules, l.SpecialWidthRules);
        Assert.Equal(c.Presets, l.Presets);
        Assert.Equal((true, true, true, 30, 40), (l.IsActiveToTopLeft, l.IsPinInPlace, l.StartWithWindows, l.AdditionalLeftMargin, l.AdditionalRightMargin));
    }

    [Fact]
    public void Load_MigratesStringPresetsAndTheLegacyKey_AndFillsMissingValues()
    {
        var legacy = Loaded(Desktop.TempConfig("{\"presets\": [\"2x1\", \"\"], \"isDockToFirst\": true, \"maxNGrid\": null}")).Current;
        Assert.Equal(new[] { new GridPreset("2x1", 0, 0), new GridPreset("", 0, 0) }, legacy.Presets);
        Assert.True(legacy.IsActiveToTopLeft);
        Assert.Equal("5x4", legacy.MaxNGrid);

        var both = Loaded(Desktop.TempConfig("{\"isDockToFirst\": true, \"isActiveToTopLeft\": false}")).Current;
        Assert.False(both.IsActiveToTopLeft);
        Assert.Equal(new[] { "", "1x1" }, both.Presets.Select(p => p.Mode));
    }

    [Fact]
    public void Load_KeepsAnUnreadableFileAsInvalidBackupAndUsesDefaults()
    {
        var path = Desktop.TempConfig("{ not json");

        var config = Loaded(path).Current;

        Assert.Equal(("", "5x4", "1280x1440"), (config.Mode, config.MaxNGrid, config.MaxGridSize));
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "config.json.*.invalid.bak"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
    }

    [Fact]
    public void Save_KeepsABackupOfEachChangeUpToTen()
    {
        var path = Desktop.TempConfig();
        var service = new ConfigService(path);
        service.Save();
        service.Save();
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.bak"));

        for (int i = 1; i <= 12; i++)
        {
            service.Current.AdditionalLeftMargin = i;
            service.Save();
        }

        var backups = Directory.GetFiles(Path.GetDirectoryName(path)!, "*.bak");
        Assert.Equal(ConfigService.MaxBackupCount, backups.Length);
        Assert.Contains(backups, b => File.ReadAllText(b).Contains("\"additionalLeftMargin\": 11"));
        Assert.DoesNotContain(backups, b => File.ReadAllText(b).Contains("\"additionalLeftMargin\": 0"));
    }
}
