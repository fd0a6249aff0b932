/*
 * Shows a modal dialog for editing two rule lists held in the shared AppConfig: window rules under
 * IGNORE and rules that pair a title/class pattern with a pixel width. The add, edit and remove
 * handlers change _config's lists directly. Each then rebuilds the matching ListBox from that
 * list, so a row index always equals the rule's index in its config list. Both add buttons share
 * one input row, and the pick button fills that row from the topmost real window on screen. Each
 * change sets a dirty flag that callers can read through IsDirty after the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Models;
using TwoTile.Win32;

namespace TwoTile.UI;

/// <summary>除外ルール / 特殊幅ルールの管理ダイアログ。</summary>
public class ExclusionDialog : ScaledForm
{
    /// <summary>
    /// Edited in place: changes land in the config as they are made, whether the dialog then closes
    /// with OK or Cancel.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ListBox _ignoreList, _specialList;
    private readonly TextBox _titleInput, _classInput;
    private readonly NumericUpDown _widthInput;
    /// <summary>
    /// Set to true after every successful add, edit or remove; nothing in this class clears it.
    /// </summary>
    private bool _isDirty;

    /// <summary>編集によって設定に未保存の変更があるか。</summary>
    public bool IsDirty => _isDirty;

    public ExclusionDialog(AppConfig config)
    {
        _config = config;
        Icon = AppInfo.AppIcon;
        Text = "TwoTile - 除外ウィンドウ管理";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(535, 525);
        Font = new Font("Yu Gothic UI", 9F);

        // ─── 除外グループ ────────────────────────────
        var igGroup = new GroupBox { Text = "除外ルール (IGNORE)", Location = new Point(15, 10), Size = new Size(505, 170) };
        Controls.Add(igGroup);

        _ignoreList = new ListBox { Location = new Point(10, 25), Size = new Size(380, 130) };
        RefreshIgnoreList();
        igGroup.Controls.Add(_ignoreList);

        var btnIgEdit = new Button { Text = "編集", Location = new Point(400, 25), Width = 90 };
        btnIgEdit.Click += (_, _) => EditIgnoreRule();
        igGroup.Controls.Add(btnIgEdit);
        var btnIgDel = new Button { Text = "削除", Location = new Point(400, 60), Width = 90 };
        btnIgDel.Click += (_, _) => RemoveIgnoreRule();
        igGroup.Controls.Add(btnIgDel);

        // リストのダブルクリックでも編集可能
        _ignoreList.DoubleClick += (_, _) => EditIgnoreRule();

        // ─── 特殊幅グループ ──────────────────────────
        var spGroup = new GroupBox { Text = "特殊幅ルール", Location = new Point(15, 190), Size = new Size(505, 170) };
        Controls.Add(spGroup);

        _specialList = new ListBox { Location = new Point(10, 25), Size = new Size(380, 130) };
        RefreshSpecialList();
        spGroup.Controls.Add(_specialList);

        var btnSpEdit = new Button { Text = "編集", Location = new Point(400, 25), Width = 90 };
        btnSpEdit.Click += (_, _) => EditSpecialRule();
        spGroup.Controls.Add(btnSpEdit);
        var btnSpDel = new Button { Text = "削除", Location = new Point(400, 60), Width = 90 };
        btnSpDel.Click += (_, _) => RemoveSpecialRule();
        spGroup.Controls.Add(btnSpDel);

        // リストのダブルクリックでも編集可能
        _specialList.DoubleClick += (_, _) => EditSpecialRule();

        // ─── 入力欄 ──────────────────────────────────
        var inputGroup = new GroupBox { Text = "ルール追加", Location = new Point(15, 370), Size = new Size(505, 105) };
        Controls.Add(inputGroup);

        var btnPick = new Button { Text = "🎯 最前面から情報を取得", Location = new Point(10, 20), Width = 180 };
        btnPick.Click += (_, _) => PickForegroundWindow();
        inputGroup.Controls.Add(btnPick);

        var titleLabel = new Label { Text = "タイトル:", Location = new Point(10, 51), AutoSize = true };
        inputGroup.Controls.Add(titleLabel);
        _titleInput = new TextBox { Location = new Point(65, 48), Width = 170 };
        inputGroup.Controls.Add(_titleInput);

        var classLabel = new Label { Text = "クラス:", Location = new Point(245, 51), AutoSize = true };
        inputGroup.Controls.Add(classLabel);
        // The class field starts as "*", which the add methods treat as matching any class.
        _classInput = new TextBox { Location = new Point(290, 48), Width = 205, Text = "*" };
        inputGroup.Controls.Add(_classInput);

        var btnAddIgnore = new Button { Text = "+除外", Location = new Point(340, 75), Width = 60 };
        btnAddIgnore.Click += (_, _) => AddIgnoreRule();
        inputGroup.Controls.Add(btnAddIgnore);

        // Width rules accept 100 to 5000 px and start at 1600; PickForegroundWindow clamps into
        // this range.
        _widthInput = new NumericUpDown { Minimum = 100, Maximum = 5000, Value = 1600, Location = new Point(410, 75), Width = 50 };
        inputGroup.Controls.Add(_widthInput);

        var btnAddSpecial = new Button { Text = "+幅", Location = new Point(465, 75), Width = 35 };
        btnAddSpecial.Click += (_, _) => AddSpecialRule();
        inputGroup.Controls.Add(btnAddSpecial);

        // ─── OK / キャンセル ─────────────────────────
        var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(350, 490), Width = 75 };
        Controls.Add(btnOK);
        var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(435, 490), Width = 85 };
        Controls.Add(btnCancel);

        AcceptButton = btnOK;
        CancelButton = btnCancel;
    }

    private void AddIgnoreRule()
    {
        var title = _titleInput.Text.Trim();
        var cls = _classInput.Text.Trim();
        // A rule needs a title or a class other than the default "*"; a blank side becomes "*", so
        // typing only a title gives a rule for that title with any class.
        if (string.IsNullOrEmpty(title) && (string.IsNullOrEmpty(cls) || cls == "*")) return;
        if (string.IsNullOrEmpty(title)) title = "*";
        if (string.IsNullOrEmpty(cls)) cls = "*";

        // Duplicates are not checked, so adding the same title and class twice gives two entries.
        _config.IgnoreRules.Add(new WindowRule(title, cls));
        RefreshIgnoreList();
        _isDirty = true;
        // Only the title is cleared, so the class field keeps its value for the next rule.
        _titleInput.Clear();
    }

    private void RemoveIgnoreRule()
    {
        if (_ignoreList.SelectedIndex < 0) return;
        // The selected row index is used directly as the config index, which holds because
        // RefreshIgnoreList adds rows in config order.
        _config.IgnoreRules.RemoveAt(_ignoreList.SelectedIndex);
        RefreshIgnoreList();
        _isDirty = true;
    }

    private void AddSpecialRule()
    {
        var title = _titleInput.Text.Trim();
        var cls = _classInput.Text.Trim();
        // Same acceptance rule as AddIgnoreRule: an empty title with class "*" adds nothing, while
        // an empty title with class "X" becomes title "*" with class "X".
        if (string.IsNullOrEmpty(title) && (string.IsNullOrEmpty(cls) || cls == "*")) return;
        if (string.IsNullOrEmpty(title)) title = "*";
        if (string.IsNullOrEmpty(cls)) cls = "*";

        _config.SpecialWidthRules.Add(new SpecialWidthRule(title, cls, (int)_widthInput.Value));
        RefreshSpecialList();
        _isDirty = true;
        _titleInput.Clear();
    }

    private void RemoveSpecialRule()
    {
        if (_specialList.SelectedIndex < 0) return;
        _config.SpecialWidthRules.RemoveAt(_specialList.SelectedIndex);
        RefreshSpecialList();
        _isDirty = true;
    }

    /// <summary>選択中の除外ルールを編集ダイアログで変更する。</summary>
    private void EditIgnoreRule()
    {
        if (_ignoreList.SelectedIndex < 0) return;
        // The index is kept so the edited rule replaces the same slot after the modal edit
        // returns.
        var idx = _ignoreList.SelectedIndex;
        using var dlg = new RuleEditDialog(_config.IgnoreRules[idx]);
        // Any result other than OK leaves both the rule and the dirty flag unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _config.IgnoreRules[idx] = new WindowRule(dlg.TitlePattern, dlg.ClassPattern);
        RefreshIgnoreList();
        _isDirty = true;
    }

    /// <summary>選択中の特殊幅ルールを編集ダイアログで変更する。</summary>
    private void EditSpecialRule()
    {
        if (_specialList.SelectedIndex < 0) return;
        var idx = _specialList.SelectedIndex;
        using var dlg = new RuleEditDialog(_config.SpecialWidthRules[idx]);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A new rule object replaces the old one rather than being modified, and the list is
        // rebuilt to show the new text.
        _config.SpecialWidthRules[idx] = new SpecialWidthRule(dlg.TitlePattern, dlg.ClassPattern, dlg.RuleWidth);
        RefreshSpecialList();
        _isDirty = true;
    }

    private void RefreshIgnoreList()
    {
        _ignoreList.Items.Clear();
        // Rows read as "[class] title"; for example, class "*" with title "Foo" shows "[*] Foo".
        foreach (var r in _config.IgnoreRules)
            _ignoreList.Items.Add($"[{r.ClassPattern}] {r.TitlePattern}");
    }

    private void RefreshSpecialList()
    {
        _specialList.Items.Clear();
        foreach (var r in _config.SpecialWidthRules)
            _specialList.Items.Add($"[{r.ClassPattern}] {r.TitlePattern} → {r.Width}px");
    }

    /// <summary>このダイアログ以外で最前面にある実ウィンドウの情報を取得する。</summary>
    private void PickForegroundWindow()
    {
        // The dialog's own handle is captured so the enumeration can skip it.
        var self = Handle;
        var target = IntPtr.Zero;
        // EnumWindows visits top-level windows from the top of the Z order down. The callback
        // returns true to keep going and false to stop at the first match.
        NativeMethods.EnumWindows((hWnd, _) =>
        {
            // Skipped windows are this dialog, hidden or minimised windows, windows with a parent,
            // and windows with an empty title.
            if (hWnd == self || !NativeMethods.IsWindowVisible(hWnd) || NativeMethods.IsIconic(hWnd) ||
                NativeMethods.GetParent(hWnd) != IntPtr.Zero || string.IsNullOrEmpty(NativeMethods.GetWindowTitle(hWnd)))
                return true;
            var cls = NativeMethods.GetWindowClassName(hWnd);
            // The desktop and taskbar use these class names and are never picked.
            if (cls == "Progman" || cls == "Shell_TrayWnd") return true;
            target = hWnd;
            return false;  // 最前面 = EnumWindows で最初に列挙される実ウィンドウ
        }, IntPtr.Zero);
        if (target == IntPtr.Zero) return;

        _titleInput.Text = NativeMethods.GetWindowTitle(target);
        _classInput.Text = NativeMethods.GetWindowClassName(target);
        NativeMethods.GetWindowRect(target, out var r);
        // Setting NumericUpDown.Value outside its range throws, so the width is clamped first: a
        // 6000 px window gives 5000, and a 90 px one gives 100.
        _widthInput.Value = Math.Clamp(r.Width, (int)_widthInput.Minimum, (int)_widthInput.Maximum);
    }
}
