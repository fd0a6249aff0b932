using System.Drawing;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.Services;
using TwoTile.UI;
using TwoTile.Win32;

namespace TwoTile;

/// <summary>
/// Joins the config, the window scan and the tray icon: each tick of the scan timer arranges the
/// managed windows into the grid of the current mode.
/// </summary>
public class App : IDisposable
{
    private const int ScanIntervalMs = 500;
    private readonly IWindowService _windows;
    private readonly WindowManager _manager;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly TrayIcon _tray;
    private DebugWindow? _debugWindow;
    private bool _forceUpdate = true;
    private nint _pinnedHandle;

    public ConfigService Config { get; }
    public Logger Log { get; } = new();
    public StartupService Startup { get; } = new();
    public bool IsPaused { get; private set; }

    /// <summary>The grid that auto mode chose on the last scan, such as "3x2".</summary>
    public string CurrentGridMode { get; private set; } = "";

    public string TopWindowTitle => _manager.CurrentWindows.FirstOrDefault()?.Title ?? "";

    public string? PinnedWindowTitle =>
        _pinnedHandle != IntPtr.Zero && _windows.IsWindow(_pinnedHandle) ? _windows.GetWindowTitle(_pinnedHandle) : null;

    public App(string? configFilePath = null)
    {
        Config = new ConfigService(configFilePath);
        Config.Load();
        _windows = new Win32WindowService();
        _manager = new WindowManager(new WindowFilter(Config.Current), _windows);
        _timer = new System.Windows.Forms.Timer { Interval = ScanIntervalMs };
        _timer.Tick += (_, _) => Scan();
        _tray = new TrayIcon(this);
    }

    public void Start()
    {
        Log.Write(LogLevel.Info, AppInfo.AppName + " を開始しました。");
        _tray.Show();
        _timer.Start();
        Scan();
    }

    public void Stop() => _timer.Stop();

    /// <summary>Arranges at once, even when the window set is unchanged, and refreshes the tray.</summary>
    public void ForceUpdate()
    {
        _forceUpdate = true;
        if (!Scan())
            _tray.UpdateStatus();
    }

    /// <summary>
    /// Arranges when the window set has changed or an update was forced. The tray is refreshed only
    /// then, since each refresh makes a new icon. Returns whether it arranged.
    /// </summary>
    private bool Scan()
    {
        if (IsPaused)
            return false;

        var cells = BuildCells(out var workArea);
        if (cells.Length == 0 || !(_manager.Update(cells.Length) || _forceUpdate))
            return false;

        _forceUpdate = false;
        if (_pinnedHandle != IntPtr.Zero && !_windows.IsWindow(_pinnedHandle))
            _pinnedHandle = IntPtr.Zero;
        var windows = _manager.CurrentWindows;
        Log.Write(LogLevel.Debug, $"整列: {windows.Length} ウィンドウ / {cells.Length} セル");
        nint pinned = Config.Current.IsPinInPlace ? _pinnedHandle : 0;
        Apply(windows, WindowArranger.CalculateArrangement(windows, cells, Config.Current.IsActiveToTopLeft, pinned, workArea.Right));
        _tray.UpdateStatus();
        return true;
    }

    /// <summary>
    /// The cells of the current mode; none for mode "0" or a mode that cannot be read. An empty
    /// mode is auto and sets CurrentGridMode.
    /// </summary>
    private GridCell[] BuildCells(out Rectangle workArea)
    {
        var config = Config.Current;
        workArea = _windows.GetWorkArea();
        int left = workArea.Left + config.AdditionalLeftMargin;
        int right = workArea.Right - config.AdditionalRightMargin;

        int nX, nY;
        if (string.IsNullOrEmpty(config.Mode))
        {
            var (maxNX, maxNY) = GridLayout.ParseMode(config.MaxNGrid);
            var (maxWidth, maxHeight) = GridLayout.ParseMode(config.MaxGridSize);
            (nX, nY) = GridLayout.CalculateAutoGridSize(right - left, workArea.Height, maxWidth, maxHeight, maxNX, maxNY);
            CurrentGridMode = $"{nX}x{nY}";
        }
        else
        {
            (nX, nY) = GridLayout.ParseMode(config.Mode);
        }

        if (nX <= 0 || nY <= 0)
            return Array.Empty<GridCell>();
        return GridLayout.DefineGrid(left, workArea.Top, right, workArea.Bottom, nX, nY);
    }

    private void Apply(WindowInfo[] windows, Rectangle[] targets)
    {
        for (int i = 0; i < targets.Length; i++)
        {
            var window = windows[i];
            var target = targets[i];
            if (target == window.Bounds)
                continue;
            if (_windows.IsZoomed(window.Handle))
                _windows.ShowNormal(window.Handle);
            _windows.SetWindowPos(window.Handle, IntPtr.Zero, target.X, target.Y, target.Width, target.Height,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
            Log.Write(LogLevel.Adjustment, $"移動: {window.Title} {window.Bounds} → {target}");
        }
    }

    public void ApplyPreset(GridPreset preset)
    {
        Config.Current.Mode = preset.Mode;
        Config.Current.AdditionalLeftMargin = preset.LeftMargin;
        Config.Current.AdditionalRightMargin = preset.RightMargin;
        Config.Save();
        ForceUpdate();
    }

    public void AddCurrentModeToPresets()
    {
        var config = Config.Current;
        if (config.Presets.Any(p => p.Matches(config.Mode, config.AdditionalLeftMargin, config.AdditionalRightMargin)))
            return;
        config.Presets.Add(new GridPreset(config.Mode, config.AdditionalLeftMargin, config.AdditionalRightMargin));
        Config.Save();
    }

    /// <summary>The top window moves to its second-nearest cell and the others settle around it.</summary>
    public void ExecuteExchange()
    {
        var cells = BuildCells(out var workArea);
        var windows = _manager.CurrentWindows;
        Apply(windows, WindowArranger.CalculateExchange(windows, cells, workArea.Right));
    }

    public void TogglePause()
    {
        IsPaused = !IsPaused;
        ForceUpdate();
    }

    public void ToggleActiveToTopLeft()
    {
        Config.Current.IsActiveToTopLeft = !Config.Current.IsActiveToTopLeft;
        Config.Save();
        ForceUpdate();
    }

    /// <summary>Switching on holds the current top window where it is and flashes it.</summary>
    public void TogglePinInPlace()
    {
        Config.Current.IsPinInPlace = !Config.Current.IsPinInPlace;
        Config.Save();
        _pinnedHandle = Config.Current.IsPinInPlace ? _manager.CurrentWindows.FirstOrDefault()?.Handle ?? 0 : 0;
        if (_pinnedHandle != IntPtr.Zero)
            _windows.FlashWindow(_pinnedHandle);
        ForceUpdate();
    }

    public void SyncStartupSetting() => Startup.SetEnabled(Config.Current.StartWithWindows);

    public void ShowDebugWindow()
    {
        if (_debugWindow == null)
        {
            _debugWindow = new DebugWindow(Log);
            _debugWindow.FormClosed += (_, _) => _debugWindow = null;
        }
        _debugWindow.Show();
    }

    public void HideDebugWindow() => _debugWindow?.Close();

    public void Dispose()
    {
        _timer.Dispose();
        _debugWindow?.Close();
        _tray.Dispose();
    }
}
