using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TwoTile.Services;

namespace TwoTile.Win32;

/// <summary>IWindowService over user32.</summary>
public class Win32WindowService : IWindowService
{
    public WindowEnumerationResult EnumerateWindows()
    {
        var handles = new List<nint>();
        bool ok = NativeMethods.EnumWindows((hWnd, _) =>
        {
            handles.Add(hWnd);
            return true;
        }, IntPtr.Zero);
        return new WindowEnumerationResult(ok, handles);
    }

    public WindowProbeResult ProbeWindow(nint hWnd)
    {
        if (!NativeMethods.IsWindow(hWnd))
            return new WindowProbeResult(WindowProbeStatus.Missing);
        if (NativeMethods.IsHungAppWindow(hWnd))
            return new WindowProbeResult(WindowProbeStatus.Busy);
        if (!NativeMethods.GetWindowRect(hWnd, out var rect))
            return new WindowProbeResult(NativeMethods.IsWindow(hWnd) ? WindowProbeStatus.Failure : WindowProbeStatus.Missing);

        var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        return new WindowProbeResult(
            WindowProbeStatus.Success,
            NativeMethods.IsWindowVisible(hWnd),
            NativeMethods.IsIconic(hWnd),
            NativeMethods.GetParent(hWnd),
            Screen.FromRectangle(bounds).Primary,
            NativeMethods.GetWindowTitle(hWnd),
            NativeMethods.GetWindowClassName(hWnd),
            NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_STYLE),
            NativeMethods.GetWindowLong(hWnd, NativeMethods.GWL_EXSTYLE),
            bounds);
    }

    public bool IsIconic(nint hWnd) => NativeMethods.IsIconic(hWnd);

    public string GetWindowTitle(nint hWnd) => NativeMethods.GetWindowTitle(hWnd);

    public bool IsZoomed(nint hWnd) => NativeMethods.IsZoomed(hWnd);

    public void ShowNormal(nint hWnd) => NativeMethods.ShowWindow(hWnd, NativeMethods.SW_SHOWNORMAL);

    public void SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int width, int height, uint flags) =>
        NativeMethods.SetWindowPos(hWnd, hWndInsertAfter, x, y, width, height, flags);

    public Rectangle GetWorkArea() => Screen.PrimaryScreen.WorkingArea;

    public void FlashWindow(nint hWnd)
    {
        var info = new NativeMethods.FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.FLASHWINFO>(),
            hwnd = hWnd,
            dwFlags = NativeMethods.FLASHW_ALL,
            uCount = 3
        };
        NativeMethods.FlashWindowEx(ref info);
    }

    public bool IsWindow(nint hWnd) => NativeMethods.IsWindow(hWnd);
}
