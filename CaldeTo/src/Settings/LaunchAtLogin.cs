using Microsoft.Win32;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Starting CaldeTo with Windows: a value under the user's Run key pointing at this executable.
/// </summary>
public static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CaldeTo";

    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) is string;
            }
            catch { return false; }
        }
    }

    /// <summary>Writes or removes the value; returns what is in force afterwards.</summary>
    public static bool SetEnabled(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Write("Settings", "no se pudo cambiar el inicio con Windows: " + ex.Message);
        }
        return IsEnabled;
    }
}
