/*
 * Modal settings form that edits a grid mode string, two auto-selection limits, left and right
 * margin sliders and an ordered list of presets, and exposes the edited values through read-only
 * properties once it closes. The constructor works on fresh GridPreset copies, so adding,
 * deleting, moving or sorting presets changes only this form's list, which SelectedPresets
 * returns. Every text box and slider change calls UpdatePreview, which rewrites the preview label
 * from the current inputs. Each preset action changes _presets and then calls LoadPresets to
 * rebuild all rows. Applying a preset writes into the inputs, whose change handlers then refresh
 * the margin labels and the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TwoTile.Core;
using TwoTile.Models;
namespace TwoTile.UI
{
    /// <summary>
    /// ウィンドウ整列等の簡易設定およびマルチ分割プリセット管理画面
    /// </summary>
    public class GridSettingsDialog : ScaledForm
    {
        /// <summary>
        /// Raw mode text; SelectedMode and SaveAsPreset trim it, and UpdatePreview normalizes it
        /// and treats an empty result as auto mode and "0" as disabled.
        /// </summary>
        private readonly TextBox _modeInput;
        /// <summary>
        /// Parsed with GridLayout.ParseMode only in the auto branch of UpdatePreview, as the column
        /// and row limits.
        /// </summary>
        private readonly TextBox _maxNGridInput;
        /// <summary>
        /// Parsed with GridLayout.ParseMode only in the auto branch of UpdatePreview, as the
        /// largest allowed cell width and height.
        /// </summary>
        private readonly TextBox _maxGridSizeInput;
        /// <summary>
        /// Range 0 to 800; its value feeds SelectedLeftMargin, new presets and the preview's
        /// effective width.
        /// </summary>
        private readonly TrackBar _leftMarginTrackBar;
        private readonly Label _leftMarginLabel;
        private readonly TrackBar _rightMarginTrackBar;
        private readonly Label _rightMarginLabel;
        private readonly Label _previewLabel;
        private readonly FlowLayoutPanel _presetPanel;
        /// <summary>
        /// Working copy of the presets, whose order is the display order; the row buttons,
        /// SortPresets and SaveAsPreset change it, and each change is followed by LoadPresets.
        /// </summary>
        private readonly List<GridPreset> _presets;

        /// <summary>
        /// 選択されたグリッドモード
        /// </summary>
        public string SelectedMode => _modeInput.Text.Trim();

        /// <summary>
        /// 選択された自動選択時の最大列数
        /// </summary>
        public string SelectedMaxNGrid => _maxNGridInput.Text.Trim();

        /// <summary>
        /// 選択された自動選択時の最大セルサイズ
        /// </summary>
        public string SelectedMaxGridSize => _maxGridSizeInput.Text.Trim();

        /// <summary>
        /// 選択された左マージン
        /// </summary>
        public int SelectedLeftMargin => _leftMarginTrackBar.Value;

        /// <summary>
        /// 選択された右マージン
        /// </summary>
        public int SelectedRightMargin => _rightMarginTrackBar.Value;

        /// <summary>
        /// ユーザーが保存したプリセット一式
        /// </summary>
        public IReadOnlyList<GridPreset> SelectedPresets => _presets;

        /// <summary>
        /// グリッド設定ダイアログ
        /// </summary>
        public GridSettingsDialog(AppConfig config)
        {
            // プリセット配列をコピー
            _presets = config.Presets.Select(p => new GridPreset(p.Mode, p.LeftMargin, p.RightMargin)).ToList();

            Icon = AppInfo.AppIcon;
            Text = "TwoTile - グリッド設定";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(690, 445);
            Font = new Font("Yu Gothic UI", 9f);

            // -- 左セクション --
            var lblMode = new Label
            {
                Text = "グリッド分割数:",
                Location = new Point(20, 20),
                AutoSize = true
            };
            Controls.Add(lblMode);

            _modeInput = new TextBox
            {
                Text = config.Mode,
                Location = new Point(20, 45),
                Width = 150
            };
            // Fires on every keystroke, so the preview follows partial input such as "3x" and may
            // show the invalid-input message until the text is complete.
            _modeInput.TextChanged += (_, _) => UpdatePreview();
            Controls.Add(_modeInput);

            var lblModeHint = new Label
            {
                Text = "例: 3x2, 2, x2 (空欄=自動)",
                Location = new Point(180, 48),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            Controls.Add(lblModeHint);

            // 自動パラメータ
            var groupAuto = new GroupBox
            {
                Text = "自動選定時のパラメータ",
                Location = new Point(20, 85),
                Size = new Size(340, 110)
            };
            Controls.Add(groupAuto);

            var lblMaxN = new Label
            {
                Text = "最大分割数 (MaxNGrid):",
                Location = new Point(15, 25),
                AutoSize = true
            };
            groupAuto.Controls.Add(lblMaxN);

            _maxNGridInput = new TextBox
            {
                Text = config.MaxNGrid,
                Location = new Point(15, 50),
                Width = 140
            };
            _maxNGridInput.TextChanged += (_, _) => UpdatePreview();
            groupAuto.Controls.Add(_maxNGridInput);

            var lblMaxSize = new Label
            {
                Text = "最大セルサイズ (MaxGridSize):",
                Location = new Point(175, 25),
                AutoSize = true
            };
            groupAuto.Controls.Add(lblMaxSize);

            _maxGridSizeInput = new TextBox
            {
                Text = config.MaxGridSize,
                Location = new Point(175, 50),
                Width = 140
            };
            _maxGridSizeInput.TextChanged += (_, _) => UpdatePreview();
            groupAuto.Controls.Add(_maxGridSizeInput);

            var lblAutoHint = new Label
            {
                Text = "※ 分割数を空欄にした時に参照されます。",
                Location = new Point(15, 82),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8f)
            };
            groupAuto.Controls.Add(lblAutoHint);

            // マージン
            var lblLeftMargin = new Label
            {
                Text = "左マージン:",
                Location = new Point(20, 210),
                AutoSize = true
            };
            Controls.Add(lblLeftMargin);

            _leftMarginLabel = new Label
            {
                Text = $"{config.AdditionalLeftMargin}px",
                Location = new Point(100, 210),
                AutoSize = true
            };
            Controls.Add(_leftMarginLabel);

            // The config value is capped at 800 because assigning a TrackBar Value above Maximum
            // throws; for example, a stored 1000 starts the slider at 800.
            _leftMarginTrackBar = new TrackBar
            {
                Minimum = 0,
                Maximum = 800,
                Value = Math.Min(config.AdditionalLeftMargin, 800),
                TickFrequency = 100,
                Location = new Point(20, 235),
                Width = 165
            };
            // The handler is attached after the initializer has set Value, so the initial value
            // raises no event and neither the label nor the preview is updated here.
            _leftMarginTrackBar.ValueChanged += (_, _) =>
            {
                _leftMarginLabel.Text = $"{_leftMarginTrackBar.Value}px";
                UpdatePreview();
            };
            Controls.Add(_leftMarginTrackBar);

            var lblRightMargin = new Label
            {
                Text = "右マージン:",
                Location = new Point(200, 210),
                AutoSize = true
            };
            Controls.Add(lblRightMargin);

            _rightMarginLabel = new Label
            {
                Text = $"{config.AdditionalRightMargin}px",
                Location = new Point(280, 210),
                AutoSize = true
            };
            Controls.Add(_rightMarginLabel);

            _rightMarginTrackBar = new TrackBar
            {
                Minimum = 0,
                Maximum = 800,
                Value = Math.Min(config.AdditionalRightMargin, 800),
                TickFrequency = 100,
                Location = new Point(200, 235),
                Width = 165
            };
            _rightMarginTrackBar.ValueChanged += (_, _) =>
            {
                _rightMarginLabel.Text = $"{_rightMarginTrackBar.Value}px";
                UpdatePreview();
            };
            Controls.Add(_rightMarginTrackBar);

            // プレビュー枠
            _previewLabel = new Label
            {
                Location = new Point(20, 285),
                Size = new Size(340, 60),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(245, 245, 245),
                Padding = new Padding(8)
            };
            Controls.Add(_previewLabel);

            // -- 右セクション --
            var groupPresets = new GroupBox
            {
                Text = "プリセット",
                Location = new Point(380, 15),
                Size = new Size(290, 370)
            };
            Controls.Add(groupPresets);

            // プリセット一覧
            _presetPanel = new FlowLayoutPanel
            {
                Location = new Point(10, 25),
                Size = new Size(270, 275),
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            groupPresets.Controls.Add(_presetPanel);

            var btnSort = new Button
            {
                Text = "分割数順にソート",
                Location = new Point(10, 305),
                Size = new Size(270, 26)
            };
            btnSort.Click += (_, _) => SortPresets();
            groupPresets.Controls.Add(btnSort);

            var btnSave = new Button
            {
                Text = "現在の設定を保存",
                Location = new Point(10, 335),
                Size = new Size(270, 28)
            };
            btnSave.Click += (_, _) => SaveAsPreset();
            groupPresets.Controls.Add(btnSave);

            // OK / キャンセル
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(505, 397), Width = 80, Height = 32 };
            Controls.Add(btnOk);

            var btnCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(595, 397), Width = 85, Height = 32 };
            Controls.Add(btnCancel);

            // Enter and Esc trigger these buttons, and their DialogResult values close the form
            // with OK or Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // 初期状態を描画
            LoadPresets();
            // Must run after every control field is assigned, because UpdatePreview reads all the
            // inputs. The change handlers were attached after the initial values were set, so
            // without this call the preview would stay empty until the first edit.
            UpdatePreview();
        }

        /// <summary>
        /// プリセット一覧を画面レイアウトに反映させます
        /// </summary>
        private void LoadPresets()
        {
            // The whole list is rebuilt on every change; enabling of the up and down buttons
            // depends on each row's index, so partial updates would leave stale states. The old
            // rows are disposed with their buttons.
            var oldRows = _presetPanel.Controls.Cast<Control>().ToList();
            _presetPanel.Controls.Clear();
            oldRows.ForEach(row => row.Dispose());

            foreach (var preset in _presets)
            {
                // The position is used only to disable ↑ on the first row and ↓ on the last one;
                // with three presets, row 0 gets ↑ disabled and row 2 gets ↓ disabled.
                int idx = _presets.IndexOf(preset);
                var itemPanel = new Panel
                {
                    Width = 245,
                    Height = 30,
                    Padding = new Padding(0)
                };

                // The same label text is used for the apply button and for the accessible names of
                // the move buttons.
                string label = GridPresetDisplayFormatter.Format(preset, null);

                var btnApply = new Button
                {
                    Text = label,
                    Width = 155,
                    Height = 26,
                    Location = new Point(0, 2),
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true
                };
                // Margins are capped at the slider Maximum, as in the constructor. Each assignment
                // raises the control's change handler, which updates the margin label and the
                // preview, so nothing else has to be refreshed here. The preset itself is left
                // unchanged.
                btnApply.Click += (_, _) =>
                {
                    _modeInput.Text = preset.Mode;
                    _leftMarginTrackBar.Value = Math.Min(preset.LeftMargin, _leftMarginTrackBar.Maximum);
                    _rightMarginTrackBar.Value = Math.Min(preset.RightMargin, _rightMarginTrackBar.Maximum);
                };

                var btnUp = new Button
                {
                    Text = "↑",
                    AccessibleName = $"{label}を上へ移動",
                    Width = 26,
                    Height = 26,
                    Location = new Point(160, 2),
                    Enabled = idx > 0
                };
                btnUp.Click += (_, _) =>
                {
                    // The closure captures the preset object, not its index, so it still refers to
                    // the right item after earlier moves; the rows are rebuilt only when Move
                    // returns true.
                    if (GridPresetOrder.Move(_presets, preset, -1)) LoadPresets();
                };

                var btnDown = new Button
                {
                    Text = "↓",
                    AccessibleName = $"{label}を下へ移動",
                    Width = 26,
                    Height = 26,
                    Location = new Point(188, 2),
                    Enabled = idx < _presets.Count - 1
                };
                btnDown.Click += (_, _) =>
                {
                    if (GridPresetOrder.Move(_presets, preset, 1)) LoadPresets();
                };

                var btnDel = new Button
                {
                    Text = "×",
                    Width = 26,
                    Height = 26,
                    Location = new Point(216, 2),
                    ForeColor = Color.Red,
                    Font = new Font(Font.FontFamily, 8f, FontStyle.Bold)
                };
                // The Font assigned here is not disposed by the button itself, so it is released
                // when the row disposal in LoadPresets disposes the button.
                btnDel.Disposed += (_, _) => btnDel.Font.Dispose();
                btnDel.Click += (_, _) =>
                {
                    // Removal matches by the captured object, and the rebuild then re-evaluates
                    // the ↑ and ↓ enabling for the remaining rows.
                    _presets.Remove(preset);
                    LoadPresets();
                };

                itemPanel.Controls.Add(btnApply);
                itemPanel.Controls.Add(btnUp);
                itemPanel.Controls.Add(btnDown);
                itemPanel.Controls.Add(btnDel);
                _presetPanel.Controls.Add(itemPanel);
            }
        }

        /// <summary>
        /// Reorders the working list in place with GridPresetOrder.Sort and redraws it; the order
        /// is kept when the dialog is confirmed.
        /// </summary>
        internal void SortPresets()
        {
            GridPresetOrder.Sort(_presets);
            LoadPresets();
        }

        /// <summary>
        /// 現在の入力値をもとにプリセットを保存します
        /// </summary>
        private void SaveAsPreset()
        {
            // The mode is trimmed the same way as SelectedMode, and an empty mode is accepted,
            // which saves an auto-mode preset with the current margins.
            var newPreset = new GridPreset(
                _modeInput.Text.Trim(),
                _leftMarginTrackBar.Value,
                _rightMarginTrackBar.Value
            );

            // A preset that Matches the same mode and both margins is not added again, and the
            // rows are then not rebuilt. For example, saving "3x2" with margins 0 and 0 a second
            // time leaves the list unchanged.
            if (!_presets.Any(p => p.Matches(newPreset.Mode, newPreset.LeftMargin, newPreset.RightMargin)))
            {
                _presets.Add(newPreset);
                LoadPresets();
            }
        }

        /// <summary>
        /// 配置結果のプレビューラベルを更新します
        /// </summary>
        private void UpdatePreview()
        {
            // The normalized mode selects one of three branches: empty means auto, "0" means
            // alignment is off, and anything else is parsed as a manual grid.
            string normalizedMode = GridLayout.NormalizeMode(_modeInput.Text.Trim());
            if (string.IsNullOrEmpty(normalizedMode))
            {
                var (maxCols, maxRows) = GridLayout.ParseMode(_maxNGridInput.Text);
                var (cellMaxW, cellMaxH) = GridLayout.ParseMode(_maxGridSizeInput.Text);

                // When no primary screen is reported, a 1920x1080 area is assumed so the auto
                // estimate can still be shown.
                var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
                // Only the width is reduced by the margins. For example, a 1920-pixel work area
                // with 100 on the left and 200 on the right gives 1620, while the height stays at
                // the full work-area height.
                int effW = wa.Width - _leftMarginTrackBar.Value - _rightMarginTrackBar.Value;
                int effH = wa.Height;
                var (bestCols, bestRows) = GridLayout.CalculateAutoGridSize(effW, effH, cellMaxW, cellMaxH, maxCols, maxRows);

                // A zero column or row result is shown as 1, so the preview never announces a
                // 0-wide or 0-high grid.
                if (bestCols == 0) bestCols = 1;
                if (bestRows == 0) bestRows = 1;

                _previewLabel.Text = $"✨ 自動モード ({bestCols} × {bestRows} に決定予定)\n" +
                                    $"Max: {maxCols}x{maxRows}, MaxCell: {cellMaxW}x{cellMaxH} として計算";
            }
            else if (normalizedMode == "0")
            {
                _previewLabel.Text = "⏸ 整列無効\n手動で有効にするまでウィンドウは整列されません。";
            }
            else
            {
                var (c, r) = GridLayout.ParseMode(normalizedMode);
                // Only positive columns and rows count as a valid manual grid. If ParseMode
                // returns 3 and 2, the label shows 3 × 2 and a total of 6; any zero or negative
                // part falls through to the invalid-input message.
                if (c > 0 && r > 0)
                {
                    _previewLabel.Text = $"📐 手動モード: {c} × {r}\n" +
                                        $"合計 {c * r} グリッド, 左{_leftMarginTrackBar.Value}px / 右{_rightMarginTrackBar.Value}px";
                }
                else
                {
                    _previewLabel.Text = "⚠ 不正な入力です。";
                }
            }
        }
    }
}
