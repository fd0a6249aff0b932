/*
 * Exercises the Win32-backed window service against real forms opened on the test's desktop. It
 * checks enumeration order, the fields a probe fills in, moving a window, and how a closed handle
 * is reported. Each form comes from a helper and is disposed by a using block, except the one
 * closed on purpose.
 */
using System.Drawing;
using System.Windows.Forms;
using TwoTile.Services;
using TwoTile.Win32;
using Xunit;

namespace TwoTile.Tests;

/// <summary>The Windows window layer over the test's display, on windows the test opens.</summary>
public class WindowServiceTests
{
    /// <summary>
    /// Style bits checked in probes: sizing border, visible, maximized and tool window.
    /// </summary>
    private const int WS_THICKFRAME = 0x40000, WS_VISIBLE = 0x10000000, WS_MAXIMIZE = 0x1000000, WS_EX_TOOLWINDOW = 0x80;
    private readonly Win32WindowService _service = new();

    [Fact]
    public void EnumerateWindows_FindsTheWindowsTopmostFirstWithTheirTitles()
    {
        using var lower = Desktop.Open("enum-lower", 10, 10);
        using var upper = Desktop.Open("enum-upper", 40, 40);

        var result = _service.EnumerateWindows();

        Assert.True(result.IsSuccess);
        var handles = result.Handles.ToList();
        // The range requires upper to be found and to come before lower, which is what
        // topmost-first means.
        Assert.InRange(handles.IndexOf(upper.Handle), 0, handles.IndexOf(lower.Handle) - 1);
        Assert.Equal("enum-upper", _service.GetWindowTitle(upper.Handle));
    }

    [Fact]
    public void ProbeWindow_FillsTheFieldsAndStyleBits()
    {
        using var sizable = Desktop.Open("probe-sizable", 30, 40, 300, 200);
        // A fixed dialog border has no sizing frame, so its style lacks that bit.
        using var fixedSize = Desktop.Open("probe-fixed", 60, 70, 300, 200, FormBorderStyle.FixedDialog);

        var probe = _service.ProbeWindow(sizable.Handle);

        Assert.Equal(WindowProbeStatus.Success, probe.Status);
        Assert.True(probe.IsVisible && probe.IsOnPrimaryMonitor);
        Assert.False(probe.IsIconic);
        Assert.Equal(IntPtr.Zero, (IntPtr)probe.Parent);
        Assert.Equal("probe-sizable", probe.Title);
        Assert.Equal(new Point(30, 40), probe.Bounds.Location);
        // Masking keeps just three bits: the sizable form has a frame and is visible but not
        // maximized.
        Assert.Equal(WS_THICKFRAME | WS_VISIBLE, probe.Style & (WS_THICKFRAME | WS_VISIBLE | WS_MAXIMIZE));
        Assert.Equal(0, probe.ExtendedStyle & WS_EX_TOOLWINDOW);
        Assert.Equal(0, _service.ProbeWindow(fixedSize.Handle).Style & WS_THICKFRAME);
    }

    [Fact]
    public void SetWindowPos_MovesAndResizesTheWindow()
    {
        using var form = Desktop.Open("moved", 10, 10);

        // SWP_NOZORDER changes position and size without touching z-order, so the zero
        // insert-after handle is not used.
        _service.SetWindowPos(form.Handle, IntPtr.Zero, 200, 150, 500, 400, NativeMethods.SWP_NOZORDER);

        Assert.Equal(new Rectangle(200, 150, 500, 400), _service.ProbeWindow(form.Handle).Bounds);
        // The form's own Location is read only after pending messages are processed.
        Desktop.Pump();
        Assert.Equal(new Point(200, 150), form.Location);
    }

    [Fact]
    public void ProbeWindow_OfAClosedWindowIsMissing()
    {
        var form = Desktop.Open("closed", 10, 10);
        // The handle is captured while the window still exists.
        var handle = form.Handle;
        form.Close();
        form.Dispose();
        Desktop.Pump();

        // Once the window is destroyed, the old handle is no longer a window, and the probe
        // reports Missing rather than a failure.
        Assert.False(_service.IsWindow(handle));
        Assert.Equal(WindowProbeStatus.Missing, _service.ProbeWindow(handle).Status);
    }
}
