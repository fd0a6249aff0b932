using System;
using System.Collections.Generic;
using TwoTile.Models;

namespace TwoTile.Core;

/// <summary>
/// Evaluates the ignore list for windows.
/// </summary>
public class WindowFilter
{
    private readonly AppConfig _config;

    public WindowFilter(AppConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Checks if the title and className match any rule in the list.
    /// </summary>
    public static bool MatchesAnyRule(string title, string className, IList<WindowRule> rules)
    {
        foreach (var rule in rules)
        {
            if (WildcardMatch(title, rule.TitlePattern) && WildcardMatch(className, rule.ClassPattern))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks if the window is ignored by configuration rules.
    /// </summary>
    public bool IsIgnoredByRule(string title, string className)
    {
        return MatchesAnyRule(title, className, _config.IgnoreRules);
    }

    /// <summary>
    /// Returns the special width for a window (0 if no special width rule applies).
    /// </summary>
    public int GetSpecialWidth(string title, string className)
    {
        foreach (var rule in _config.SpecialWidthRules)
        {
            if (WildcardMatch(title, rule.TitlePattern) && WildcardMatch(className, rule.ClassPattern))
                return rule.Width;
        }
        return 0;
    }

    /// <summary>
    /// Supports wildcard (*) matching.
    /// - "*" matches any string
    /// - "*xxx" suffix matching (partial match)
    /// - "xxx*" prefix matching (partial match)
    /// - "*xxx*" contains match
    /// - Otherwise exact match (case-insensitive)
    /// </summary>
    public static bool WildcardMatch(string input, string pattern)
    {
        // A null or empty pattern matches everything, and so does a pattern made only of stars,
        // handled below.
        if (string.IsNullOrEmpty(pattern) || pattern == "*")
            return true;

        bool startsWithStar = pattern.StartsWith('*');
        bool endsWithStar = pattern.EndsWith('*');

        // Repeated stars act as a single star because empty pieces are removed.
        var parts = pattern.Split('*', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 0)
            return true;

        // lastIndex makes the middle pieces match left to right, with no overlap after a fixed
        // prefix.
        int lastIndex = 0;

        for (int j = 0; j < parts.Length; j++)
        {
            bool isFirst = j == 0;
            bool isLast = j == parts.Length - 1;

            if (isFirst && !startsWithStar)
            {
                if (!input.StartsWith(parts[j], StringComparison.OrdinalIgnoreCase))
                    return false;
                // A pattern with no star is an exact match, so the input may not go on past it.
                if (isLast && !endsWithStar && input.Length != parts[j].Length)
                    return false;
                lastIndex = parts[j].Length;
            }
            else if (isLast && !endsWithStar)
            {
                // The suffix may not overlap what the earlier pieces matched.
                if (input.Length - parts[j].Length < lastIndex || !input.EndsWith(parts[j], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            else
            {
                // Only the first match is taken, with no backtracking. A null input throws here or
                // in the StartsWith or EndsWith calls.
                int index = input.IndexOf(parts[j], lastIndex, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                    return false;
                lastIndex = index + parts[j].Length;
            }
        }

        return true;
    }
}
