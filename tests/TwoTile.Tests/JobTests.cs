using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.Services;
using TwoTile.UI;
using Xunit;

namespace TwoTile.Tests;

/// <summary>The jobs of the tray menu, through App as Program joins it, on real windows.</summary>
public class JobTests
{
    private static readonly Rectangle WorkArea = Screen.PrimaryScreen.WorkingArea;
    private static readonly Rectangle LeftCell = new(WorkArea.Left, WorkArea.Top, WorkArea.Width / 2, WorkArea.Height);
    private static readonly Rectangle RightCell = new(WorkArea.Left + WorkArea.Width / 2, WorkArea.Top, WorkArea.Width / 2, WorkArea.Height);

    private static App Started(string json, out string path)
    {
        path = Desktop.TempConfig(json);
        var app = new App(path);
        app.Start();
        return app;
    }

    [Fact]
    public void Start_LoadsTheConfigShowsTheTooltipAndArranges()
    {
        using var left = Desktop.Open("start-left", 50, 50);
        using var right = Desktop.Open("start-right", 1000, 50);
        using var app = Started("{\"mode\": \"2\"}", out _);

        Assert.Equal("TwoTile v1.0.0 - モード: 2", Desktop.TrayIconOf(app).Text);
        Assert.Equal(LeftCell, Desktop.BoundsOf(left));
        Assert.Equal(RightCell, Desktop.BoundsOf(right));
    }

    [Fact]
    public void Start_ASecondStartEndsAtOnce()
    {
        using var first = new Mutex(true, AppInfo.SingleInstanceMutexName, out bool created);
        Assert.True(created);

        var second = Task.Run(() => typeof(App).Assembly.EntryPoint!.Invoke(null, null));

        Assert.True(second.Wait(5000));
    }

    [Fact]
    public void AutoArrange_UsesTheAutoGridWithinTheMarginsAndSkipsFixedWindows()
    {
        using var left = Desktop.Open("auto-left", 50, 50);
        using var right = Desktop.Open("auto-right", 1000, 50);
        using var fixedSize = Desktop.Open("auto-fixed", 10, 10, 300, 200, FormBorderStyle.FixedDialog);
        var maxCell = $"{(WorkArea.Width - 200) / 2}x{WorkArea.Height}";
        var unmoved = Desktop.BoundsOf(fixedSize);
        using var app = Started($"{{\"mode\": \"\", \"maxGridSize\": \"{maxCell}\", \"additionalLeftMargin\": 100, \"additionalRightMargin\": 100}}", out _);

        int width = (WorkArea.Width - 200) / 2;
        Assert.Equal("2x1", app.CurrentGridMode);
        Assert.Equal(new Rectangle(WorkArea.Left + 100, WorkArea.Top, width, WorkArea.Height), Desktop.BoundsOf(left));
        Assert.Equal(new Rectangle(WorkArea.Left + 100 + width, WorkArea.Top, width, WorkArea.Height), Desktop.BoundsOf(right));
        Assert.Equal(unmoved, Desktop.BoundsOf(fixedSize));
        Assert.Contains("自動（2x1）", Desktop.TrayIconOf(app).Text);
    }

    [Fact]
    public void ModeZero_ArrangesNothing()
    {
        using var window = Desktop.Open("zero", 50, 60, 300, 200);
        var unmoved = Desktop.BoundsOf(window);
        using var app = Started("{\"mode\": \"0\"}", out _);

        app.ForceUpdate();

        Assert.Equal(unmoved, Desktop.BoundsOf(window));
    }

    [Fact]
    public void GridSettings_OkSavesTheDialogsValuesAndRearranges()
    {
        using var window = Desktop.Open("grid-settings", 50, 50);
        using var app = Started("{\"mode\": \"2\"}", out var path);
        string preview = "";
        Desktop.WhenOpen<GridSettingsDialog>(dialog =>
        {
            Desktop.Field<TextBox>(dialog, "_modeInput").Text = "1x1";
            preview = Desktop.Field<Label>(dialog, "_previewLabel").Text;
            Desktop.ButtonOf(dialog, "現在の設定を保存").PerformClick();
            Desktop.ButtonOf(dialog, "OK").PerformClick();
        });

        Desktop.MenuItem(app, "グリッド設定").PerformClick();

        Assert.Contains("手動モード: 1 × 1", preview);
        Assert.Equal(WorkArea, Desktop.BoundsOf(window));
        var saved = new ConfigService(path);
        saved.Load();
        Assert.Equal("1x1", saved.Current.Mode);
        Assert.Equal(new[] { "", "1x1" }, saved.Current.Presets.Select(p => p.Mode));
    }

    [Fact]
    public void Presets_ApplyingOneSavesRearrangesAndMovesTheCheckMark_AndTheCurrentModeCanBeAdded()
    {
        using var window = Desktop.Open("presets", 50, 50);
        using var app = Started("{\"mode\": \"2\"}", out var path);
        Assert.Equal(LeftCell, Desktop.BoundsOf(window));

        Desktop.MenuItem(app, "「2」をプリセットに追加").PerformClick();
        Assert.Contains(app.Config.Current.Presets, p => p.Mode == "2");
        Assert.DoesNotContain(Desktop.Menu(app), i => i.Text.EndsWith("をプリセットに追加"));
        Assert.True(Desktop.MenuItem(app, "2").Checked);

        Desktop.MenuItem(app, "1x1").PerformClick();

        Assert.Equal(WorkArea, Desktop.BoundsOf(window));
        Assert.True(Desktop.MenuItem(app, "1x1").Checked);
        Assert.False(Desktop.MenuItem(app, "2").Checked);
        Assert.Contains("\"mode\": \"1x1\"", File.ReadAllText(path));
    }

    [Fact]
    public void Exchange_MovesTheTopWindowToItsSecondNearestCell()
    {
        using var bottom = Desktop.Open("exchange-bottom", 50, 50);
        using var top = Desktop.Open("exchange-top", 1000, 50);
        using var app = Started("{\"mode\": \"2\"}", out _);
        Assert.Equal(RightCell, Desktop.BoundsOf(top));
        Desktop.Pump(700);

        Desktop.MenuItem(app, "ウィンドウ入れ替え").PerformClick();

        Assert.Equal(LeftCell, Desktop.BoundsOf(top));
        Assert.Equal(RightCell, Desktop.BoundsOf(bottom));
    }

    [Fact]
    public void Pause_StopsArrangingUntilResumed()
    {
        using var app = Started("{\"mode\": \"2\"}", out _);
        Desktop.MenuItem(app, "自動整列 有効").PerformClick();
        Assert.True(app.IsPaused);
        Assert.EndsWith(" [一時停止]", Desktop.TrayIconOf(app).Text);
        using var window = Desktop.Open("pause", 50, 60, 300, 200);
        var unmoved = Desktop.BoundsOf(window);

        Desktop.Pump(1200);
        app.ForceUpdate();
        Assert.Equal(unmoved, Desktop.BoundsOf(window));

        Desktop.MenuItem(app, "自動整列 有効").PerformClick();
        Assert.False(app.IsPaused);
        Assert.Equal(LeftCell, Desktop.BoundsOf(window));
        Assert.DoesNotContain("一時停止", Desktop.TrayIconOf(app).Text);
    }

    [Fact]
    public void ActiveToTopLeft_IsSavedAndSendsTheTopWindowToTheFirstCell()
    {
        using var bottom = Desktop.Open("first-bottom", 50, 50);
        using var top = Desktop.Open("first-top", 1000, 50);
        using var app = Started("{\"mode\": \"2\"}", out var path);
        Assert.Equal(RightCell, Desktop.BoundsOf(top));

        Desktop.MenuItem(app, "アクティブを左上に").PerformClick();

        Assert.Equal(LeftCell, Desktop.BoundsOf(top));
        Assert.Equal(RightCell, Desktop.BoundsOf(bottom));
        Assert.Contains("\"isActiveToTopLeft\": true", File.ReadAllText(path));
    }

    [Fact]
    public void PinInPlace_HoldsTheTopWindowWhereItIsAndNamesIt()
    {
        using var bottom = Desktop.Open("pin-bottom", 50, 50);
        using var top = Desktop.Open("pin-top", 1000, 50);
        using var app = Started("{\"mode\": \"2\"}", out var path);

        Desktop.MenuItem(app, "トップをその場に固定").PerformClick();
        var held = new Rectangle(900, 100, 400, 300);
        Desktop.Move(top, held);
        Desktop.Pump(700);
        app.ForceUpdate();

        Assert.Equal(held, Desktop.BoundsOf(top));
        Assert.Equal(LeftCell, Desktop.BoundsOf(bottom));
        Assert.EndsWith("\nピン留め: pin-top", Desktop.TrayIconOf(app).Text);
        Assert.True(Desktop.MenuItem(app, "トップをその場に固定: pin-top").Checked);
        Assert.Contains("\"isPinInPlace\": true", File.ReadAllText(path));
    }

    [Fact]
    public void StartWithTheOs_WritesAndRemovesTheRunValue()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using var app = Started("{}", out var path);

        Desktop.MenuItem(app, "OS起動時に自動実行").PerformClick();
        using (var key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Equal($"\"{Application.ExecutablePath}\"", key?.GetValue(StartupService.ValueName));
        Assert.Contains("\"startWithWindows\": true", File.ReadAllText(path));

        Desktop.MenuItem(app, "OS起動時に自動実行").PerformClick();
        using (var key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(key?.GetValue(StartupService.ValueName));
        Assert.False(app.Config.Current.StartWithWindows);
    }

    [Fact]
    public void StartWithTheOs_WhenWindowsGovernsIt_TheItemOpensWindowsSettings()
    {
        const string approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        using var app = Started("{}", out _);
        using (var key = Registry.CurrentUser.CreateSubKey(approved))
            key.SetValue(StartupService.ValueName, new byte[] { 3, 0, 0, 0 });
        try
        {
            Assert.Contains(Desktop.Menu(app), i => i.Text == "OS起動時に自動実行（Windows の設定）...");
            using (var key = Registry.CurrentUser.CreateSubKey(approved))
                key.SetValue(StartupService.ValueName, new byte[] { 2, 0, 0, 0 });
            Assert.Contains(Desktop.Menu(app), i => i.Text == "OS起動時に自動実行");
        }
        finally
        {
            using var key = Registry.CurrentUser.CreateSubKey(approved);
            key.DeleteValue(StartupService.ValueName, false);
        }
    }

    [Fact]
    public void ExclusionRules_ThePickedWindowIsAddedSavedAndNoLongerArranged()
    {
        using var tiled = Desktop.Open("exclusion-tiled", 1000, 50);
        using var picked = Desktop.Open("exclusion-picked", 50, 60, 300, 200);
        using var app = Started("{\"mode\": \"1x1\"}", out var path);
        Assert.Equal(WorkArea, Desktop.BoundsOf(picked));
        var held = new Rectangle(50, 60, 300, 200);
        Desktop.Move(picked, held);
        Desktop.Pump();
        string title = "", width = "";
        Desktop.WhenOpen<ExclusionDialog>(dialog =>
        {
            Desktop.ButtonOf(dialog, "🎯").PerformClick();
            title = Desktop.Field<TextBox>(dialog, "_titleInput").Text;
            width = Desktop.Field<NumericUpDown>(dialog, "_widthInput").Value.ToString();
            Desktop.ButtonOf(dialog, "+除外").PerformClick();
            // A window that has just left the managed set is confirmed gone on the second scan.
            Desktop.Pump(700);
            Desktop.ButtonOf(dialog, "OK").PerformClick();
        });

        Desktop.MenuItem(app, "除外ウィンドウ管理").PerformClick();

        Assert.Equal(("exclusion-picked", "300"), (title, width));
        Assert.Equal(new WindowRule("exclusion-picked", "*"), Assert.Single(app.Config.Current.IgnoreRules));
        Assert.Contains("\"titlePattern\": \"exclusion-picked\"", File.ReadAllText(path));
        Assert.Equal(held, Desktop.BoundsOf(picked));
        Assert.Equal(WorkArea, Desktop.BoundsOf(tiled));
    }

    [Fact]
    public void DebugDisplay_ListsTheLogWithEachMoveAndClosesWhenUnticked()
    {
        using var app = Started("{\"mode\": \"2\"}", out _);
        Desktop.MenuItem(app, "デバッグ表示").PerformClick();
        Desktop.Pump();
        var window = Assert.Single(Application.OpenForms.OfType<DebugWindow>());

        using var moved = Desktop.Open("debug-moved", 50, 60, 300, 200);
        Desktop.Pump(700);

        var lines = Desktop.All(window).OfType<ListBox>().Single().Items.Cast<string>().ToList();
        Assert.Contains(lines, l => l.Contains("[Adjustment]") && l.Contains("debug-moved"));
        Assert.Contains(lines, l => l.Contains("[Debug]"));

        Desktop.MenuItem(app, "デバッグ表示").PerformClick();
        Desktop.Pump();
        Assert.Empty(Application.OpenForms.OfType<DebugWindow>());
        Assert.False(app.Log.IsDebug);
    }

    [Fact]
    public void Help_ShowsTheManualTermsAndNotices()
    {
        using var app = Started("{\"mode\": \"0\"}", out _);

        Desktop.MenuItem(app, "ヘルプ").PerformClick();
        Desktop.Pump();

        using var help = Assert.Single(Application.OpenForms.OfType<HelpWindow>());
        var text = Desktop.All(help).OfType<TextBox>().Single().Text;
        Assert.Contains("TwoTile ユーザマニュアル", text);
        Assert.Contains("利用規約", text);
        Assert.Contains("サードパーティ通知", text);
        Assert.DoesNotContain("<", text);
        Assert.NotNull(AppInfo.AppIcon);
        Assert.Equal(AppInfo.AppIcon, help.Icon);
    }

    [Fact]
    public void Exit_StopsArranging()
    {
        Exception? failure = null;
        // Application.Exit closes the thread's forms and ends its message loop, so this runs on a thread of its own.
        var thread = new Thread(() =>
        {
            try
            {
                using var app = Started("{\"mode\": \"2\"}", out _);
                Desktop.MenuItem(app, "終了").PerformClick();
                using var window = Desktop.Open("exit", 50, 60, 300, 200);
                var unmoved = Desktop.BoundsOf(window);
                Desktop.Pump(1200);
                Assert.Equal(unmoved, Desktop.BoundsOf(window));
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        Assert.Null(failure);
    }
}
