/*
 * Provides the application's display name, built from the assembly version, and an icon read once
 * from an embedded resource; a missing or unreadable resource leaves the icon null instead of
 * throwing.
 */
using System.Reflection;
using System.IO;

namespace TwoTile.Core;

/// <summary>
/// Application information (static helper).
/// </summary>
public static class AppInfo
{
    private static readonly Assembly _assembly = typeof(AppInfo).Assembly;

    public const string SingleInstanceMutexName = "TwoTile_WindowManager";

    private static System.Drawing.Icon? LoadIcon()
    {
        try
        {
            var stream = _assembly.GetManifestResourceStream("TwoTile.Resources.AppIcon.ico");
            if (stream == null)
                return null;

            // Copy into a MemoryStream so the Icon owns the data
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            // Rewinds the copy so the Icon constructor reads from its first byte.
            ms.Position = 0;
            stream.Dispose();

            return new System.Drawing.Icon(ms);
        }
        catch
        {
            return null;
        }
    }

    public static string Version
    {
        get
        {
            var v = _assembly.GetName().Version;
            return v != null ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
        }
    }

    public static string AppName => $"TwoTile v{Version}";

    public static System.Drawing.Icon? AppIcon { get; } = LoadIcon();
}
