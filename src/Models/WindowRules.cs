/*
 * Title and class wildcard rules; the width variant also supplies a width.
 */
using System.Text.Json.Serialization;

namespace TwoTile.Models;

public record WindowRule(
    string TitlePattern,
    string ClassPattern);

public record SpecialWidthRule(
    string TitlePattern,
    string ClassPattern,
    int Width);
