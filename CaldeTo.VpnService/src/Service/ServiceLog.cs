using System.Globalization;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// El registro del servicio: <c>service.log</c> en <see cref="Directory"/>. Se escribe también desde
/// hilos nativos (el registro de WireGuardNT), así que va bajo candado y nunca lanza.
/// </summary>
internal static class ServiceLog
{
    private static readonly object Gate = new();

    /// <summary>Carpeta del registro; sin ella no se escribe nada.</summary>
    public static string? Directory { get; set; }

    public static void Write(string text)
    {
        try
        {
            var directory = Directory;
            if (directory == null) return;
            var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine;
            lock (Gate) File.AppendAllText(Path.Combine(directory, "service.log"), line);
        }
        catch
        {
        }
    }
}
