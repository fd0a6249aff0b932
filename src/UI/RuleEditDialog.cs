/*
 * Builds a fixed-size modal dialog with title and class text boxes and, only for special width
 * rules, a width spinner. After ShowDialog returns OK, the caller reads the trimmed patterns and
 * RuleWidth.
 */
using System.Drawing;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Models;

namespace TwoTile.UI;

/// <summary>ルール編集ダイアログ。同じ見た目・操作のまま、通常ルールと特殊幅ルール(特定ウィンドウの幅)を編集する。</summary>
public class RuleEditDialog : ScaledForm
{
    private readonly TextBox _titleInput;
    private readonly TextBox _classInput;
    private readonly NumericUpDown? _widthInput;

    public string TitlePattern => _titleInput.Text.Trim();
    public string ClassPattern => _classInput.Text.Trim();
    /// <summary>
    /// Returns 0 when the dialog was opened for a plain rule and has no width field.
    /// </summary>
    public int RuleWidth => _widthInput == null ? 0 : (int)_widthInput.Value;

    /// <summary>通常ルール: ルールのタイトル・クラスをプリフィル。</summary>
    public RuleEditDialog(WindowRule rule) : this(rule.TitlePattern, rule.ClassPattern, null) { }

    /// <summary>特殊幅ルール: 幅欄つきで、ルールの値をプリフィル。</summary>
    public RuleEditDialog(SpecialWidthRule rule) : this(rule.TitlePattern, rule.ClassPattern, rule.Width) { }

    private RuleEditDialog(string titlePattern, string classPattern, int? width)
    {
        Icon = AppInfo.AppIcon;
        Text = "ルール編集";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        // The width row adds 35 px, matching the buttonY step below: 116 without it, 151 with it.
        ClientSize = new Size(385, width.HasValue ? 151 : 116);
        Font = new Font("Yu Gothic UI", 9F);

        var titleLabel = new Label { Text = "タイトル:", Location = new Point(15, 18), AutoSize = true };
        Controls.Add(titleLabel);
        _titleInput = new TextBox { Text = titlePattern, Location = new Point(80, 15), Width = 290 };
        Controls.Add(_titleInput);

        var classLabel = new Label { Text = "クラス:", Location = new Point(15, 48), AutoSize = true };
        Controls.Add(classLabel);
        _classInput = new TextBox { Text = classPattern, Location = new Point(80, 45), Width = 290 };
        Controls.Add(_classInput);

        var buttonY = 75;
        if (width.HasValue)
        {
            var widthLabel = new Label { Text = "幅 (px):", Location = new Point(15, buttonY + 3), AutoSize = true };
            Controls.Add(widthLabel);
            // Minimum and Maximum are assigned before Value because the default Maximum is 100 and
            // larger widths would be rejected. A width outside 100–5000 still makes the Value
            // setter throw.
            _widthInput = new NumericUpDown
            {
                Minimum = 100,
                Maximum = 5000,
                Value = width.Value,
                Location = new Point(80, buttonY),
                Width = 100
            };
            Controls.Add(_widthInput);
            buttonY += 35;
        }

        // Because DialogResult is set on each button, either one closes the modal dialog with its
        // result.
        var okBtn = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(210, buttonY), Width = 75 };
        Controls.Add(okBtn);

        var cancelBtn = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(295, buttonY), Width = 75 };
        Controls.Add(cancelBtn);

        // Enter triggers OK and Escape triggers Cancel.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
    }
}
