using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TwoTile.UI;
using TwoTile.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwoTile.Tests;

/// <summary>Real windows on the test's X display, and the program's tray menu.</summary>
internal static class Desktop
{
    public static Form Open(string title, int x, int y, int width = 400, int height = 300,
        FormBorderStyle border = FormBorderStyle.Sizable)
    {
        var form = new Form
        {
            Text = title,
            FormBorderStyle = border,
            StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(x, y, width, height)
        };
        form.Show();
        Pump();
        return form;
    }

    public static void Pump(int milliseconds = 300)
    {
        var until = DateTime.Now.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.Now < until);
    }

    public static Rectangle BoundsOf(Form form)
    {
        NativeMethods.GetWindowRect(form.Handle, out var r);
        return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
    }

    /// <summary>Moves the window from outside, as a user dragging it would.</summary>
    public static void Move(Form form, Rectangle bounds) =>
        NativeMethods.SetWindowPos(form.Handle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, NativeMethods.SWP_NOZORDER);

    public static string TempConfig(string? json = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "TwoTile.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "config.json");
        if (json != null)
            File.WriteAllText(path, json);
        return path;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static NotifyIcon TrayIconOf(App app) => Field<NotifyIcon>(Field<TrayIcon>(app, "_tray"), "_notifyIcon");

    /// <summary>The tray menu as it is built when it opens.</summary>
    public static ToolStripItem[] Menu(App app)
    {
        var tray = Field<TrayIcon>(app, "_tray");
        var menu = TrayIconOf(app).ContextMenuStrip;
        typeof(TrayIcon).GetMethod("PopulateMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, new object[] { menu });
        return menu.Items.Cast<ToolStripItem>().ToArray();
    }

    public static ToolStripMenuItem MenuItem(App app, string textStart) =>
        Menu(app).OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(textStart));

    /// <summary>Runs the action on the first open dialog of type T, from inside its modal loop.</summary>
    public static void WhenOpen<T>(Action<T> action) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<T>().FirstOrDefault();
            if (dialog == null || !dialog.Visible)
                return;
            timer.Dispose();
            action(dialog);
        };
        timer.Start();
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static Button ButtonOf(Form form, string textStart) =>
        All(form).OfType<Button>().First(b => b.Text.StartsWith(textStart));
}
