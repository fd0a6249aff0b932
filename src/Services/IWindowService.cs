/*
 * Declares the window-system operations the tiling code relies on: enumerating and probing
 * windows, querying their state, restoring and positioning them, flashing them and reading the
 * work area.
 */
using System;
using System.Drawing;

namespace TwoTile.Services
{
    public interface IWindowService
    {
        WindowEnumerationResult EnumerateWindows();
        WindowProbeResult ProbeWindow(nint hWnd);
        bool IsIconic(nint hWnd);
        string GetWindowTitle(nint hWnd);
        bool IsZoomed(nint hWnd);
        void ShowNormal(nint hWnd);
        void SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int width, int height, uint flags);
        Rectangle GetWorkArea();
        void FlashWindow(nint hWnd);
        bool IsWindow(nint hWnd);
    }

    /// <summary>
    /// Outcome of ProbeWindow; WindowManager abandons a scan when a listed window reports Busy or
    /// Failure.
    /// </summary>
    public enum WindowProbeStatus
    {
        Success,
        Missing,
        Busy,
        Failure
    }
}
