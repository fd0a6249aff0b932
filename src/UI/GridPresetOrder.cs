/*
 * Reorders a list of grid presets in place, either one step at a time or by a full sort on a key
 * derived from each preset's mode.
 */
using TwoTile.Core;
using TwoTile.Models;

namespace TwoTile.UI;

/// <summary>グリッドプリセットの手動順序と行列順を操作する。</summary>
internal static class GridPresetOrder
{
    /// <summary>プリセットを指定方向へ移動する。</summary>
    public static bool Move(IList<GridPreset> presets, GridPreset preset, int direction)
    {
        // Only a single step up (-1) or down (1) is accepted.
        if (direction is not -1 and not 1)
            throw new ArgumentOutOfRangeException(nameof(direction), "移動方向には -1 または 1 を指定してください。");

        var index = presets.IndexOf(preset);
        var nextIndex = index + direction;
        // False means nothing moved: the preset is not in the list, or it is already first and
        // moving up, or already last and moving down.
        if (index < 0 || nextIndex < 0 || nextIndex >= presets.Count) return false;

        presets.RemoveAt(index);
        presets.Insert(nextIndex, preset);
        return true;
    }

    /// <summary>
    /// 自動→手動→解釈できないものの順で並べ、手動は行数・列数の小さい順にする。
    /// 値が同じ場合は左右の安全量と元の表現で決める。
    /// </summary>
    public static void Sort(List<GridPreset> presets)
    {
        var ordered = presets
            .Select((preset, originalIndex) => new
            {
                Preset = preset,
                OriginalIndex = originalIndex,
                Key = CreateSortKey(preset),
            })
            .OrderBy(item => item.Key.Group)
            .ThenBy(item => item.Key.Primary)
            .ThenBy(item => item.Key.Secondary)
            .ThenBy(item => item.Preset.LeftMargin)
            .ThenBy(item => item.Preset.RightMargin)
            .ThenBy(item => item.Preset.Mode, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.OriginalIndex)
            .Select(item => item.Preset)
            .ToList();

        // The sorted result is built first and then copied back, so callers holding this list see
        // the new order.
        presets.Clear();
        presets.AddRange(ordered);
    }

    private static (int Group, int Primary, int Secondary) CreateSortKey(GridPreset preset)
    {
        if (string.IsNullOrEmpty(preset.Mode)) return (0, 0, 0);

        // Parsed modes sort by rows, then by columns; a mode with a non-positive count goes to
        // group 2, after all the others.
        var (columns, rows) = GridLayout.ParseMode(preset.Mode);
        return rows <= 0 || columns <= 0
            ? (2, int.MaxValue, int.MaxValue)
            : (1, rows, columns);
    }
}
