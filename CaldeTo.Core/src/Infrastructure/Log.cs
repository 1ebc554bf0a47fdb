using System.Diagnostics;

namespace CaldeTo.Core.Infrastructure;

/// <summary>
/// The app's diagnostic log: debug output plus a file under <c>AppPaths.Support/Logs</c>.
/// Safe from any thread and never throws.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string area, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {message}";
        Debug.WriteLine(line);
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(AppPaths.Ensure(Path.Combine(AppPaths.Root, "Logs")), "caldeto.log"),
                    line + Environment.NewLine);
        }
        catch { }
    }
}
