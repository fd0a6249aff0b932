/*
 * Loads, saves and backs up the application's JSON settings file, by default config.json in a
 * TwoTile folder under the user's roaming application-data folder. Load fills Current through
 * DeserializeConfig, which rewrites an older presets layout, deserializes, applies a legacy
 * boolean key and fills null members with defaults. A missing file yields defaults, and an
 * unreadable one is copied aside with an .invalid tag before defaults are used. Save writes
 * Current through a temporary file, backing up the previous file when its text differs, then
 * prunes plain backups to MaxBackupCount. Callers change Current in place and call Save to persist
 * it.
 */
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TwoTile.Models;

namespace TwoTile.Services;

public class ConfigService
{
    /// <summary>
    /// Replaced wholesale by Load; it starts as defaults so it is usable before Load runs.
    /// </summary>
    public AppConfig Current { get; private set; } = new();
    public string ConfigFilePath { get; }
    /// <summary>
    /// Number of newest timestamped backups that DeleteOldBackups leaves in place.
    /// </summary>
    public const int MaxBackupCount = 10;

    public ConfigService(string? configFilePath = null)
    {
        ConfigFilePath = configFilePath ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TwoTile", "config.json");
    }

    public void Load()
    {
        if (!File.Exists(ConfigFilePath))
        {
            Current = new AppConfig();
            return;
        }

        try
        {
            var json = File.ReadAllText(ConfigFilePath);
            Current = DeserializeConfig(json);
        }
        catch
        {
            // Any read or parse failure lands here: the bad file is kept as an .invalid backup,
            // and it stays on disk until the next Save overwrites it.
            BackupExistingConfig(".invalid");
            Current = new AppConfig();
        }
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(Current, _jsonOptions);
        string? backupPath = null;
        // A backup is made only when the stored text differs from what is about to be written, so
        // saving an unchanged config neither backs up nor prunes.
        if (File.Exists(ConfigFilePath) && File.ReadAllText(ConfigFilePath) != json)
        {
            backupPath = BackupExistingConfig();
        }

        var tempPath = ConfigFilePath + ".tmp";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous config file whole.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, ConfigFilePath, true);
        if (backupPath != null)
        {
            // The new backup's path is passed so it survives even if sorting would place it past
            // the limit.
            DeleteOldBackups(backupPath);
        }
    }

    private static AppConfig DeserializeConfig(string json)
    {
        // Migration must come before deserialization so that string presets become objects, and
        // the legacy aliases are then read from the migrated text.
        json = MigratePresetsFormat(json);
        var config = JsonSerializer.Deserialize<AppConfig>(json, _jsonOptions) ?? new AppConfig();
        ApplyLegacyAliases(json, config);
        Normalize(config);
        return config;
    }

    /// <summary>
    /// Converts presets stored as plain strings into objects: {"presets":["2x2"]} becomes
    /// [{"mode":"2x2","leftMargin":0,"rightMargin":0}], with all other properties copied unchanged.
    /// Only the first element is checked, and non-string elements in such an array get an empty
    /// mode.
    /// </summary>
    private static string MigratePresetsFormat(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("presets", out var presets) || presets.ValueKind != JsonValueKind.Array)
            {
                // With no presets array the text is returned untouched; a root that is not an
                // object throws here and is caught below.
                return json;
            }

            var enumerator = presets.EnumerateArray();
            // An empty array, or one whose first element is not a string, is treated as the
            // current format.
            if (!enumerator.MoveNext() || enumerator.Current.ValueKind != JsonValueKind.String)
            {
                return json;
            }

            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Name == "presets")
                    {
                        writer.WritePropertyName("presets");
                        writer.WriteStartArray();
                        foreach (var preset in presets.EnumerateArray())
                        {
                            writer.WriteStartObject();
                            writer.WriteString("mode", preset.ValueKind == JsonValueKind.String ? preset.GetString() : "");
                            writer.WriteNumber("leftMargin", 0);
                            writer.WriteNumber("rightMargin", 0);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                    }
                    else
                    {
                        property.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch
        {
            // Unparsable text is returned as is, so the failure surfaces in Deserialize and Load's
            // backup path handles it.
            return json;
        }
    }

    /// <summary>
    /// The isActiveToTopLeft key wins whenever it holds a JSON boolean; only without it does
    /// isDockToFirst set the value. These lookups are case-sensitive, unlike the deserializer.
    /// </summary>
    private static void ApplyLegacyAliases(string json, AppConfig config)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (TryGetBoolean(document.RootElement, "isActiveToTopLeft", out var canonicalValue))
        {
            config.IsActiveToTopLeft = canonicalValue;
            return;
        }

        if (TryGetBoolean(document.RootElement, "isDockToFirst", out var legacyValue))
        {
            config.IsActiveToTopLeft = legacyValue;
        }
    }

    private static bool TryGetBoolean(JsonElement root, string propertyName, out bool value)
    {
        // Only true/false tokens count; a string such as "true" or a number is treated as absent.
        if (root.TryGetProperty(propertyName, out var property) &&
            (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False))
        {
            value = property.GetBoolean();
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Replaces members left null by the file with defaults; an empty presets list is kept as is.
    /// </summary>
    private static void Normalize(AppConfig config)
    {
        config.Mode ??= "";
        config.MaxNGrid ??= "5x4";
        config.MaxGridSize ??= "1280x1440";
        config.IgnoreRules ??= new List<WindowRule>();
        config.SpecialWidthRules ??= new List<SpecialWidthRule>();
        config.Presets ??= new List<GridPreset>
        {
            new GridPreset("", 0, 0),
            new GridPreset("1x1", 0, 0)
        };
    }

    /// <summary>
    /// Returns null without copying when there is no file. File.Copy does not overwrite, which is
    /// why CreateBackupPath picks an unused name.
    /// </summary>
    private string? BackupExistingConfig(string kind = "")
    {
        if (!File.Exists(ConfigFilePath))
        {
            return null;
        }

        var backupPath = CreateBackupPath(kind);
        File.Copy(ConfigFilePath, backupPath);
        return backupPath;
    }

    private void DeleteOldBackups(string keep)
    {
        try
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            directory = string.IsNullOrEmpty(directory) ? "." : directory;
            // Matches only name.<17 digits>.bak or name.<17 digits>.<1-2 digits>.bak, so .invalid
            // backups and GUID-named fallbacks are never pruned.
            var pattern = new Regex(
                "^" + Regex.Escape(Path.GetFileName(ConfigFilePath)) + @"\.([0-9]{17})(?:\.([0-9]{1,2}))?\.bak$",
                RegexOptions.CultureInvariant);

            // Sorted newest first: the fixed-width timestamp sorts correctly as an ordinal string,
            // and ties are broken by the numeric suffix. With 12 matches, the two oldest are
            // deleted.
            foreach (var old in Directory.EnumerateFiles(directory)
                .Select(path => (path, match: pattern.Match(Path.GetFileName(path))))
                .Where(x => x.match.Success)
                .OrderByDescending(x => x.match.Groups[1].Value, StringComparer.Ordinal)
                .ThenByDescending(x => x.match.Groups[2].Success ? int.Parse(x.match.Groups[2].Value) : 0)
                .Skip(MaxBackupCount)
                .Where(x => !string.Equals(x.path, keep, StringComparison.OrdinalIgnoreCase)))
            {
                // A file that can't be deleted is logged and skipped so the rest are still tried.
                try
                {
                    File.Delete(old.path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Debug.WriteLine($"[ConfigService] 古い設定バックアップを削除できませんでした: {old.path}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Debug.WriteLine($"[ConfigService] 設定バックアップの整理に失敗しました: {ex.Message}");
        }
    }

    private string CreateBackupPath(string kind)
    {
        var directory = Path.GetDirectoryName(ConfigFilePath) ?? "";
        var name = Path.GetFileName(ConfigFilePath);
        // The timestamp has 17 digits down to milliseconds, the width the pruning regex expects.
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");

        // Saves within the same millisecond get .1, .2 and so on; after 99 collisions a GUID name
        // is used.
        for (var suffix = 0; suffix < 100; suffix++)
        {
            var duplicateSuffix = suffix == 0 ? "" : $".{suffix}";
            var path = Path.Combine(directory, $"{name}.{timestamp}{duplicateSuffix}{kind}.bak");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        return Path.Combine(directory, $"{name}.{timestamp}.{Guid.NewGuid():N}{kind}.bak");
    }

    /// <summary>
    /// Names are written in camelCase and matched case-insensitively on read, so PascalCase keys in
    /// the file still load.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
