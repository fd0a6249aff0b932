/*
 * Scans top-level windows and keeps the list of those that can be tiled. Update enumerates
 * handles. TryCollectWindows probes each one and filters by visibility, monitor, title, window
 * styles and user rules. ShouldKeepPreviousWindows then holds the old list until a vanished window
 * has been missing for two scans in a row. CurrentWindows and the missing-scan counters persist
 * between calls, and a signature string of handles and widths detects change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwoTile.Models;
using TwoTile.Services;

namespace TwoTile.Core
{
    public class WindowManager
    {
        private readonly WindowFilter _filter;
        private readonly IWindowService _windowService;
        /// <summary>
        /// Counts, per handle, how many consecutive scans a previously listed window has been
        /// absent, capped at MissingConfirmationScans.
        /// </summary>
        private readonly Dictionary<nint, int> _consecutiveMissingScans = new();
        private const int MissingConfirmationScans = 2;
        /// <summary>
        /// Starts empty, so the first non-empty scan reports a change, while an empty first scan
        /// reports none.
        /// </summary>
        private string _previousSignature = "";

        public WindowInfo[] CurrentWindows { get; private set; } = Array.Empty<WindowInfo>();

        public WindowManager(WindowFilter filter, IWindowService windowService)
        {
            _filter = filter;
            _windowService = windowService;
        }

        /// <summary>
        /// Returns true only when the accepted list differs from the last one. Enumeration failure,
        /// probe failure and an unconfirmed disappearance all return false and leave CurrentWindows
        /// unchanged.
        /// </summary>
        public bool Update(int maxWindows)
        {
            var enumeration = _windowService.EnumerateWindows();
            if (!enumeration.IsSuccess)
                return false;

            if (!TryCollectWindows(enumeration.Handles, maxWindows, out var newWindows))
                return false;

            if (ShouldKeepPreviousWindows(newWindows))
                return false;

            string signature = BuildSignature(newWindows);
            bool changed = signature != _previousSignature;
            _previousSignature = signature;
            CurrentWindows = newWindows;

            return changed;
        }

        private bool TryCollectWindows(IReadOnlyList<nint> handles, int maxWindows, out WindowInfo[] windows)
        {
            var managedWindows = new List<WindowInfo>();
            var currentHandles = CurrentWindows.Select(w => w.Handle).ToHashSet();
            var probes = new Dictionary<nint, WindowProbeResult>();

            // Every listed window is probed first, and a Failure or Busy result abandons the whole
            // scan, so a transient error cannot drop it from the list.
            foreach (var current in CurrentWindows)
            {
                var probe = _windowService.ProbeWindow(current.Handle);
                probes[current.Handle] = probe;
                if (probe.Status is WindowProbeStatus.Failure or WindowProbeStatus.Busy)
                {
                    windows = CurrentWindows;
                    return false;
                }
            }

            foreach (nint hWnd in handles)
            {
                // Handles are taken in enumeration order, so entries past maxWindows are ignored,
                // and a maxWindows of zero or less yields an empty list.
                if (managedWindows.Count >= maxWindows)
                    break;

                // Probes from the first pass are reused, so each listed window is probed once per
                // scan.
                var probe = probes.TryGetValue(hWnd, out var cached) ? cached : _windowService.ProbeWindow(hWnd);
                if (probe.Status != WindowProbeStatus.Success)
                {
                    if (currentHandles.Contains(hWnd) && probe.Status is WindowProbeStatus.Failure or WindowProbeStatus.Busy)
                    {
                        windows = CurrentWindows;
                        return false;
                    }
                    // Missing windows, and new windows whose probe fails, are skipped rather than
                    // aborting the scan.
                    continue;
                }

                // Keeps only visible, non-minimized windows without a parent that are on the
                // primary monitor.
                if (!probe.IsVisible || probe.IsIconic || probe.Parent != IntPtr.Zero || !probe.IsOnPrimaryMonitor)
                    continue;

                string title = probe.Title;
                if (string.IsNullOrEmpty(title))
                    continue;

                string className = probe.ClassName;
                int style = probe.Style;
                int exStyle = probe.ExtendedStyle;

                const int WS_MAXIMIZE = 0x1000000;
                const int WS_THICKFRAME = 0x40000;
                // Maximized windows and windows without a resizable frame are left alone.
                if ((style & WS_MAXIMIZE) != 0 || (style & WS_THICKFRAME) == 0)
                    continue;

                const int WS_EX_TOOLWINDOW = 0x80;
                const int WS_EX_APPWINDOW = 0x40000;
                // Tool windows are skipped unless they are also marked as app windows.
                if ((exStyle & WS_EX_TOOLWINDOW) != 0 && (exStyle & WS_EX_APPWINDOW) == 0)
                    continue;

                if (_filter.IsIgnoredByRule(title, className))
                    continue;

                int specialWidth = _filter.GetSpecialWidth(title, className);
                managedWindows.Add(new WindowInfo(hWnd, title, className, probe.Bounds, specialWidth));
            }

            windows = managedWindows.ToArray();
            return true;
        }

        /// <summary>
        /// Example: a listed window vanishes and its count becomes 1, below 2, so the old list is
        /// kept. If it is still gone on the next scan, the count reaches 2 and the new list is
        /// accepted. A window that reappears has its count cleared.
        /// </summary>
        private bool ShouldKeepPreviousWindows(WindowInfo[] windows)
        {
            var currentHandles = windows.Select(w => w.Handle).ToHashSet();
            bool shouldKeepPrevious = false;

            foreach (var previous in CurrentWindows)
            {
                if (currentHandles.Contains(previous.Handle))
                {
                    _consecutiveMissingScans.Remove(previous.Handle);
                    continue;
                }

                int missingScans = Math.Min(
                    _consecutiveMissingScans.GetValueOrDefault(previous.Handle) + 1,
                    MissingConfirmationScans);
                _consecutiveMissingScans[previous.Handle] = missingScans;

                if (missingScans < MissingConfirmationScans)
                    shouldKeepPrevious = true;
            }

            // While any disappearance is unconfirmed, the counters stay intact so the next scan
            // can continue them.
            if (shouldKeepPrevious)
                return true;

            // On acceptance, counters for handles not in the new list are dropped, including
            // just-confirmed ones, so a window that later returns starts again from zero.
            foreach (nint stale in _consecutiveMissingScans.Keys.ToArray())
            {
                if (!currentHandles.Contains(stale))
                    _consecutiveMissingScans.Remove(stale);
            }

            return false;
        }

        /// <summary>
        /// Only handle order and MinWidth feed the signature, so a change of title or bounds alone
        /// does not count as a change.
        /// </summary>
        private static string BuildSignature(WindowInfo[] windows) =>
            string.Join("\n", windows.Select(w => $"{w.Handle}|{w.MinWidth}"));
    }
}
