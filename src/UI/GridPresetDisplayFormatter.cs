/*
 * Builds list text for a grid preset from its mode followed by any positive margins, filling an
 * empty mode with the current automatic mode.
 */
using TwoTile.Models;

namespace TwoTile.UI;

/// <summary>グリッドプリセットの表示用文字列を作る。</summary>
internal static class GridPresetDisplayFormatter
{
    /// <summary>
    /// プリセット一覧に表示する文字列。自動プリセットは現在の自動モードを含めて表す。
    /// </summary>
    public static string Format(GridPreset preset, string currentAutoGridMode)
        => Format(preset.Mode, currentAutoGridMode, preset.LeftMargin, preset.RightMargin);

    /// <summary>プリセット情報から一覧表示用の文字列を作る。</summary>
    public static string Format(string mode, string currentAutoGridMode, int leftMargin, int rightMargin)
        => FormatMode(mode, currentAutoGridMode) + FormatMargins(leftMargin, rightMargin);

    /// <summary>設定されているマージンだけを表示用の文字列にする。</summary>
    public static string FormatMargins(int leftMargin, int rightMargin)
    {
        // Only values above zero are shown: (10, 20) gives " L10/R20", (10, 0) gives " L10", (0,
        // 5) gives " R5", and (0, -3) gives an empty string.
        return (leftMargin, rightMargin) switch
        {
            ( > 0, > 0) => $" L{leftMargin}/R{rightMargin}",
            ( > 0, _) => $" L{leftMargin}",
            (_, > 0) => $" R{rightMargin}",
            _ => "",
        };
    }

    /// <summary>自動プリセットにモードがない場合は、現在の自動モードを補う。</summary>
    public static string FormatMode(string mode, string currentAutoGridMode)
    {
        if (!string.IsNullOrEmpty(mode)) return mode;
        // An empty mode with no current auto mode shows plain "自動".
        return string.IsNullOrEmpty(currentAutoGridMode) ? "自動" : $"自動（{currentAutoGridMode}）";
    }
}
