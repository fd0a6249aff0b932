namespace TwoTile.Services;

/// <summary>
/// Keeps the recent log entries for the debug window; Debug-level entries are kept only while
/// IsDebug is on.
/// </summary>
public class Logger
{
    private const int MaxEntries = 1000;
    private readonly List<string> _entries = new();

    public bool IsDebug { get; set; }

    public IReadOnlyList<string> Entries => _entries;

    /// <summary>Raised with each new entry, already formatted.</summary>
    public event Action<string>? EntryAdded;

    public void Write(LogLevel level, string message)
    {
        if (level == LogLevel.Debug && !IsDebug)
            return;

        var entry = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        _entries.Add(entry);
        if (_entries.Count > MaxEntries)
            _entries.RemoveAt(0);
        EntryAdded?.Invoke(entry);
    }

    public void Error(string message, Exception exception) =>
        Write(LogLevel.Error, $"{message} {exception.GetType().Name}: {exception.Message}");
}
