/*
 * Drives the window list kept by WindowManager against a scripted window service, so each test
 * controls which handles enumeration returns, in what order, and what probing each one answers.
 * Update takes a cap on how many windows to keep and returns whether the kept set changed;
 * CurrentWindows holds the result. The cases cover which probed windows qualify for tiling, the
 * cap, and how a busy or vanished window is tolerated before the list changes.
 */
using System.Drawing;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.Services;
using Xunit;

namespace TwoTile.Tests;

public class WindowManagerTests
{
    /// <summary>
    /// Style bits as the probe reports them: the sizing border, the maximized state, and the
    /// tool-window and app-window extended flags.
    /// </summary>
    private const int WS_THICKFRAME = 0x40000, WS_MAXIMIZE = 0x1000000, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;

    /// <summary>Windows as the scan sees them: an order, topmost first, and what each probe answers.</summary>
    private sealed class FakeWindows : IWindowService
    {
        /// <summary>
        /// Handles in the order enumeration hands them back, topmost first; tests remove from both
        /// collections to make a window vanish.
        /// </summary>
        public readonly List<nint> Order = new();
        public readonly Dictionary<nint, WindowProbeResult> Probes = new();

        public void Add(nint handle, WindowProbeResult probe)
        {
            Order.Add(handle);
            Probes[handle] = probe;
        }

        public WindowEnumerationResult EnumerateWindows() => new(true, Order.ToList());
        /// <summary>
        /// A handle with no scripted probe answers Missing, which is how a removed window looks to
        /// the manager.
        /// </summary>
        public WindowProbeResult ProbeWindow(nint hWnd) =>
            Probes.TryGetValue(hWnd, out var probe) ? probe : new WindowProbeResult(WindowProbeStatus.Missing);
        public bool IsIconic(nint hWnd) => false;
        public string GetWindowTitle(nint hWnd) => "";
        public bool IsZoomed(nint hWnd) => false;
        public void ShowNormal(nint hWnd) { }
        public void SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int width, int height, uint flags) { }
        public Rectangle GetWorkArea() => new(0, 0, 1600, 900);
        public void FlashWindow(nint hWnd) { }
        /// <summary>
        /// A window exists for as long as a probe is scripted for it.
        /// </summary>
        public bool IsWindow(nint hWnd) => Probes.ContainsKey(hWnd);
    }

    /// <summary>
    /// Builds a probe the manager keeps as is: visible, not minimized, no parent, on the primary
    /// monitor, titled, with a sizing border. Each test flips one argument.
    /// </summary>
    private static WindowProbeResult Window(string title, string className = "App", int style = WS_THICKFRAME, int exStyle = 0,
        bool visible = true, bool iconic = false, nint parent = 0, bool primary = true) =>
        new(WindowProbeStatus.Success, visible, iconic, parent, primary, title, className, style, exStyle, new Rectangle(0, 0, 100, 100));

    private static (WindowManager, FakeWindows) Manager(AppConfig? config = null)
    {
        var windows = new FakeWindows();
        return (new WindowManager(new WindowFilter(config ?? new AppConfig()), windows), windows);
    }

    private static string[] Titles(WindowManager manager) => manager.CurrentWindows.Select(w => w.Title).ToArray();

    [Fact]
    public void Update_KeepsOnlyTileableWindowsThatNoRuleIgnores()
    {
        var config = new AppConfig();
        config.IgnoreRules.Add(new WindowRule("*secret*", "*"));
        config.SpecialWidthRules.Add(new SpecialWidthRule("wide", "App", 900));
        var (manager, windows) = Manager(config);
        // Each window below other than the taskbar tool window and wide fails one check: hidden,
        // minimized, owned, off the primary monitor, untitled, maximized, no sizing border, a
        // plain tool window, an ignore rule, or a failed probe.
        windows.Add(1, Window("plain"));
        windows.Add(2, Window("hidden", visible: false));
        windows.Add(3, Window("minimized", iconic: true));
        windows.Add(4, Window("owned", parent: 1));
        windows.Add(5, Window("elsewhere", primary: false));
        windows.Add(6, Window(""));
        windows.Add(7, Window("maximized", style: WS_THICKFRAME | WS_MAXIMIZE));
        windows.Add(8, Window("fixed", style: 0));
        windows.Add(9, Window("tool", exStyle: WS_EX_TOOLWINDOW));
        // A tool window still counts when it also asks for a taskbar button.
        windows.Add(10, Window("tool with taskbar button", exStyle: WS_EX_TOOLWINDOW | WS_EX_APPWINDOW));
        windows.Add(11, Window("my secret notes"));
        windows.Add(12, Window("wide"));
        windows.Add(13, new WindowProbeResult(WindowProbeStatus.Failure));

        // The first update changes the set and returns true; the second finds the same set and
        // returns false.
        Assert.True(manager.Update(10));

        Assert.Equal(new[] { "plain", "tool with taskbar button", "wide" }, Titles(manager));
        // The special-width rule matching title wide and class App is carried on the window as its
        // minimum width.
        Assert.Equal(900, manager.CurrentWindows[2].MinWidth);
        Assert.False(manager.Update(10));
    }

    [Fact]
    public void Update_TakesNoMoreWindowsThanAskedInEnumerationOrder()
    {
        var (manager, windows) = Manager();
        windows.Add(1, Window("a"));
        windows.Add(2, Window("b"));
        windows.Add(3, Window("c"));

        // With a cap of 2 the third window is never taken, so the cut follows enumeration order.
        manager.Update(2);

        Assert.Equal(new[] { "a", "b" }, Titles(manager));
    }

    [Fact]
    public void Update_HoldsThePreviousSetWhileATrackedWindowIsBusy()
    {
        var (manager, windows) = Manager();
        windows.Add(1, Window("a"));
        manager.Update(5);
        // The tracked window now answers Busy while a new one appears.
        windows.Probes[1] = new WindowProbeResult(WindowProbeStatus.Busy);
        windows.Add(2, Window("b"));

        // A busy tracked window freezes the list: no change is reported, and the new window b is
        // not added.
        Assert.False(manager.Update(5));

        Assert.Equal(new[] { "a" }, Titles(manager));
    }

    [Fact]
    public void Update_DropsAMissingWindowOnlyOnTheSecondMiss()
    {
        var (manager, windows) = Manager();
        windows.Add(1, Window("a"));
        windows.Add(2, Window("b"));
        manager.Update(5);
        // Window 2 vanishes from both enumeration and probing.
        windows.Order.Remove(2);
        windows.Probes.Remove(2);

        // One miss is forgiven: b is kept and nothing is reported as changed.
        Assert.False(manager.Update(5));
        Assert.Equal(new[] { "a", "b" }, Titles(manager));

        // The second consecutive miss drops it and reports a change.
        Assert.True(manager.Update(5));
        Assert.Equal(new[] { "a" }, Titles(manager));
    }
}
