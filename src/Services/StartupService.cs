using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TwoTile.Services;

/// <summary>Starting the program with the OS, through the current user's Run key.</summary>
public class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public const string ValueName = "TwoTile";

    /// <summary>
    /// Windows' own startup-apps switch has turned the entry off, so writing Run would change
    /// nothing; its first byte is 2 while the entry is enabled.
    /// </summary>
    public bool IsManagedByWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath);
            return key?.GetValue(ValueName) is byte[] { Length: > 0 } state && state[0] != 2;
        }
    }

    /// <summary>Writes the quoted path of the running program under Run, or removes it.</summary>
    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\"");
        else
            key.DeleteValue(ValueName, false);
    }

    public void OpenWindowsStartupSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
}
