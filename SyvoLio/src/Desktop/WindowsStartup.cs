/*
 * Keeps a per-user registry Run entry named SyvoLio that starts the executable with --tray.
 * Reading Enabled rewrites an existing entry whose text differs from the current command, so a
 * moved executable is repaired on the next check.
 */
using Microsoft.Win32;

namespace SyvoLio.Desktop;

internal sealed class WindowsStartup(string keyPath, string executable)
{
    public static WindowsStartup Current { get; } = new(@"Software\Microsoft\Windows\CurrentVersion\Run", Environment.ProcessPath!);

    private string Command => "\"" + Path.GetFullPath(executable) + "\" --tray";

    public bool Enabled
    {
        get
        {
            object? value;
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                value = key?.GetValue("SyvoLio");
            if (value is null) return false;
            // A non-string value also counts as present and is replaced with the string command.
            if (!string.Equals(value as string, Command, StringComparison.Ordinal)) Enabled = true;
            return true;
        }
        set
        {
            if (value)
            {
                using var key = Registry.CurrentUser.CreateSubKey(keyPath);
                key.SetValue("SyvoLio", Command, RegistryValueKind.String);
            }
            else
            {
                using var key = Registry.CurrentUser.OpenSubKey(keyPath, true);
                key?.DeleteValue("SyvoLio", false);
            }
        }
    }
}
