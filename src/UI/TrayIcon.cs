/*
 * Owns the notification-area icon, a two-bar bitmap that turns gray while auto-arrangement is
 * paused, with a tooltip showing the grid mode and any pinned window. The context menu is emptied
 * and rebuilt from App and its config every time it opens, so its checks and labels reflect
 * current state. Its items call back into App, and the settings handlers write changes into
 * Config.Current, save, and ask App to re-tile. The icon starts hidden until Show is called, and
 * UpdateStatus refreshes icon and tooltip after state changes.
 */
using System.Drawing;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.Win32;

namespace TwoTile.UI;

public class TrayIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly App _app;
    /// <summary>
    /// Each menu rebuild reassigns these fields, so they hold only the latest items.
    /// </summary>
    private ToolStripMenuItem? _pauseItem;
    private ToolStripMenuItem? _activeToTopLeftItem;
    private ToolStripMenuItem? _pinItem;
    private ToolStripMenuItem? _startupItem;
    private ToolStripMenuItem? _debugItem;

    public TrayIcon(App app)
    {
        _app = app;
        // Created hidden; Show makes it appear once the caller is ready.
        _notifyIcon = new NotifyIcon
        {
            Icon = CreateIcon(false),
            Text = BuildTooltip(),
            Visible = false,
            ContextMenuStrip = BuildContextMenu()
        };
    }

    public void Show()
    {
        _notifyIcon.Visible = true;
    }

    public void ShowNotification(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
    {
        // The balloon is requested with a 3000 ms timeout.
        _notifyIcon.ShowBalloonTip(3000, title, text, icon);
    }

    /// <summary>トレイアイコンとツールチップを現在の状態に合わせて更新する。</summary>
    public void UpdateStatus()
    {
        // A new icon is built on every status update; the old one and its HICON are freed once
        // it is replaced.
        var oldIcon = _notifyIcon.Icon;
        _notifyIcon.Icon = CreateIcon(_app.IsPaused);
        // Icon.FromHandle does not take ownership of the HICON, so Dispose alone would not release
        // it. The handle is destroyed explicitly, after the new icon is in place.
        NativeMethods.DestroyIcon(oldIcon.Handle);
        oldIcon.Dispose();
        _notifyIcon.Text = BuildTooltip();
    }

    private string BuildTooltip()
    {
        var cfg = _app.Config.Current;
        // The detected grid mode is shown only when the configured mode is null or empty.
        var detectedMode = string.IsNullOrEmpty(cfg.Mode) ? _app.CurrentGridMode : null;
        var gridName = GridPresetDisplayFormatter.Format(cfg.Mode, detectedMode, cfg.AdditionalLeftMargin, cfg.AdditionalRightMargin);
        var pauseStr = _app.IsPaused ? " [一時停止]" : "";
        var tooltip = AppInfo.AppName + " - モード: " + gridName + pauseStr;

        var pinnedTitle = _app.PinnedWindowTitle;
        if (!string.IsNullOrEmpty(pinnedTitle))
        {
            // Longer titles are cut to 30 characters plus "...", so a 40-character title becomes
            // 33 characters.
            if (pinnedTitle.Length > 30)
            {
                pinnedTitle = pinnedTitle[..30] + "...";
            }

            tooltip += "\nピン留め: " + pinnedTitle;
        }

        return tooltip;
    }

    private ContextMenuStrip BuildContextMenu()
    {
        var menu = new ContextMenuStrip();

        // An empty menu would otherwise not open on its first showing, so Cancel is cleared before
        // PopulateMenu fills it.
        menu.Opening += (_, e) =>
        {
            e.Cancel = false;
            PopulateMenu(menu);
        };

        return menu;
    }

    private void PopulateMenu(ContextMenuStrip menu)
    {
        // Clearing first keeps repeated openings from stacking duplicate items.
        menu.Items.Clear();
        var config = _app.Config.Current;

        // ヘッダー
        var header = new ToolStripMenuItem(AppInfo.AppName) { Enabled = false, Font = new Font(menu.Font, FontStyle.Bold) };
        menu.Items.Add(header);
        menu.Items.Add(new ToolStripSeparator());

        // グリッド設定
        menu.Items.Add("グリッド設定...", null, (_, _) => OnGridSettings());

        var detectedMode = string.IsNullOrEmpty(config.Mode) ? _app.CurrentGridMode : null;
        foreach (var preset in config.Presets)
        {
            // Each click handler captures its own preset. The item is checked only when the mode
            // and both margins match the current config.
            var item = new ToolStripMenuItem(GridPresetDisplayFormatter.Format(preset, detectedMode), null, (_, _) => _app.ApplyPreset(preset))
            {
                Checked = preset.Matches(config.Mode, config.AdditionalLeftMargin, config.AdditionalRightMargin)
            };
            menu.Items.Add(item);
        }

        // 現在のモードがプリセットに未登録なら、追加用の項目を出す。
        var currentMode = config.Mode;
        // Offers to add the current mode as a preset only when no preset matches it with the
        // current margins and the mode is not "0".
        if (!config.Presets.Any(p => p.Matches(currentMode, config.AdditionalLeftMargin, config.AdditionalRightMargin)) &&
            currentMode != "0")
        {
            menu.Items.Add($"「{currentMode}」をプリセットに追加", null, (_, _) => _app.AddCurrentModeToPresets());
        }

        menu.Items.Add(new ToolStripSeparator());

        // ウィンドウ入れ替え
        menu.Items.Add("ウィンドウ入れ替え (Exchange)", null, (_, _) => _app.ExecuteExchange());

        menu.Items.Add(new ToolStripSeparator());

        // 自動整列
        _pauseItem = new ToolStripMenuItem("自動整列 有効")
        {
            Checked = !_app.IsPaused,
            CheckOnClick = true
        };
        _pauseItem.Click += (_, _) => _app.TogglePause();
        menu.Items.Add(_pauseItem);

        // アクティブを左上に
        _activeToTopLeftItem = new ToolStripMenuItem("アクティブを左上に (Active to Top-Left)")
        {
            Checked = config.IsActiveToTopLeft,
            CheckOnClick = true
        };
        _activeToTopLeftItem.Click += (_, _) => _app.ToggleActiveToTopLeft();
        menu.Items.Add(_activeToTopLeftItem);

        // トップをその場に固定
        var pinned = _app.PinnedWindowTitle;
        // A pinned window's title takes precedence over the current top window, and the label is
        // cut at 25 characters.
        var topWindow = string.IsNullOrEmpty(pinned) ? _app.TopWindowTitle : pinned;
        var pinLabel = string.IsNullOrEmpty(topWindow)
            ? "トップをその場に固定 (Pin In Place)"
            : "トップをその場に固定: " + (topWindow.Length > 25 ? topWindow[..25] + "..." : topWindow);

        _pinItem = new ToolStripMenuItem(pinLabel)
        {
            Checked = config.IsPinInPlace,
            CheckOnClick = true
        };
        _pinItem.Click += (_, _) => _app.TogglePinInPlace();
        menu.Items.Add(_pinItem);

        // When Windows manages startup, only a link to its settings is shown. Otherwise the item
        // flips the config flag, saves, then calls SyncStartupSetting.
        if (_app.Startup.IsManagedByWindows)
        {
            menu.Items.Add("OS起動時に自動実行（Windows の設定）...", null, (_, _) => OnWindowsStartupSettings());
        }
        else
        {
            _startupItem = new ToolStripMenuItem("OS起動時に自動実行")
            {
                Checked = config.StartWithWindows,
                CheckOnClick = true
            };
            _startupItem.Click += (_, _) =>
            {
                config.StartWithWindows = !config.StartWithWindows;
                _app.Config.Save();
                _app.SyncStartupSetting();
            };
            menu.Items.Add(_startupItem);
        }

        menu.Items.Add(new ToolStripSeparator());

        // 設定
        menu.Items.Add("除外ウィンドウ管理...", null, (_, _) => OnExclusionSettings());
        _debugItem = new ToolStripMenuItem("デバッグ表示")
        {
            Checked = _app.Log.IsDebug,
            CheckOnClick = true
        };
        // Flips the log's debug flag, shows or hides the debug window to match, then refreshes the
        // icon and tooltip.
        _debugItem.Click += (_, _) =>
        {
            _app.Log.IsDebug = !_app.Log.IsDebug;
            if (_app.Log.IsDebug)
            {
                _app.ShowDebugWindow();
            }
            else
            {
                _app.HideDebugWindow();
            }
            UpdateStatus();
        };
        menu.Items.Add(_debugItem);

        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("ヘルプ", null, (_, _) => OnHelp());

        // 終了
        menu.Items.Add("終了", null, (_, _) =>
        {
            // App is stopped before the message loop exits.
            _app.Stop();
            Application.Exit();
        });
    }

    private void OnGridSettings()
    {
        // Cancel leaves the config untouched. On OK every grid field is copied back and saved
        // before ForceUpdate re-tiles.
        using var dialog = new GridSettingsDialog(_app.Config.Current);
        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        _app.Config.Current.Mode = dialog.SelectedMode;
        _app.Config.Current.MaxNGrid = dialog.SelectedMaxNGrid;
        _app.Config.Current.MaxGridSize = dialog.SelectedMaxGridSize;
        _app.Config.Current.AdditionalLeftMargin = dialog.SelectedLeftMargin;
        _app.Config.Current.AdditionalRightMargin = dialog.SelectedRightMargin;
        // Presets are rebuilt as new GridPreset objects, so the config doesn't hold the dialog's
        // instances.
        _app.Config.Current.Presets = dialog.SelectedPresets.Select(preset => new GridPreset(preset.Mode, preset.LeftMargin, preset.RightMargin)).ToList();

        _app.Config.Save();
        _app.ForceUpdate();
        UpdateStatus();
    }

    private void OnExclusionSettings()
    {
        using var dialog = new ExclusionDialog(_app.Config.Current);
        // The dialog receives the live config object, and nothing is copied back here; saving and
        // re-tiling happen only on OK with changes.
        if (dialog.ShowDialog() == DialogResult.OK && dialog.IsDirty)
        {
            _app.Config.Save();
            _app.ForceUpdate();
        }
    }

    private void OnHelp()
    {
        try
        {
            // Any exception while opening help is logged and shown in a message box instead of
            // escaping the menu click.
            new HelpWindow().Show();
        }
        catch (Exception ex)
        {
            _app.Log.Error("ヘルプの起動に失敗しました。", ex);
            MessageBox.Show("ヘルプの起動に失敗しました。\n" + ex.Message,
                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnWindowsStartupSettings()
    {
        try
        {
            _app.Startup.OpenWindowsStartupSettings();
        }
        catch (Exception ex)
        {
            _app.Log.Error("Windows の設定を開けませんでした。", ex);
            MessageBox.Show("Windows の設定を開けませんでした。\n" + ex.Message,
                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static Icon CreateIcon(bool isPaused)
    {
        using var bitmap = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);

            // 赤と紫の2つのバー（各6x10px、隙間1px）
            int barWidth = 6;
            int barHeight = 10;
            int gap = 1;
            // The total is 13 px, so by integer division startX = (16 - 13) / 2 = 1 and startY =
            // (16 - 10) / 2 = 3; the bars cover columns 1–6 and 8–13, rows 3–12.
            int totalWidth = barWidth * 2 + gap;
            int startX = (16 - totalWidth) / 2;
            int startY = (16 - barHeight) / 2;

            // Both bars turn gray while paused.
            var color1 = isPaused ? Color.Gray : Color.FromArgb(255, 107, 107);
            var color2 = isPaused ? Color.Gray : Color.FromArgb(155, 89, 182);

            using var brush1 = new SolidBrush(color1);
            using var brush2 = new SolidBrush(color2);

            g.FillRectangle(brush1, startX, startY, barWidth, barHeight);
            g.FillRectangle(brush2, startX + barWidth + gap, startY, barWidth, barHeight);

            // The icon is made from an HICON handle created by GetHicon; UpdateStatus frees it when
            // the icon is replaced.
            return Icon.FromHandle(bitmap.GetHicon());
        }
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
