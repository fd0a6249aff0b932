using System.Drawing;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Services;

namespace TwoTile.UI;

/// <summary>ログ (ウィンドウ移動を含む) を一覧表示するデバッグウィンドウ。</summary>
public class DebugWindow : ScaledForm
{
    private readonly Logger _log;
    private readonly ListBox _entries;

    public DebugWindow(Logger log)
    {
        _log = log;
        Icon = AppInfo.AppIcon;
        Text = "TwoTile - デバッグ表示";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(700, 400);
        Font = new Font("Yu Gothic UI", 9F);

        _entries = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        _entries.Items.AddRange(_log.Entries.ToArray<object>());
        Controls.Add(_entries);

        _log.EntryAdded += OnEntryAdded;
    }

    private void OnEntryAdded(string entry)
    {
        _entries.Items.Add(entry);
        _entries.TopIndex = _entries.Items.Count - 1;
    }

    protected override void Dispose(bool disposing)
    {
        _log.EntryAdded -= OnEntryAdded;
        base.Dispose(disposing);
    }
}
