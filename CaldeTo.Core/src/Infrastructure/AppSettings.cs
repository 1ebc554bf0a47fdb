using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaldeTo.Core.Infrastructure;

/// <summary>
/// The app's settings: a plain JSON file (key → value) under <see cref="AppPaths.Support"/> that
/// any process of the app can read. Writes are kept in memory and saved shortly after, or at once
/// by <see cref="Flush"/>. An absent or unreadable value reads as null.
/// </summary>
public static class AppSettings
{
    private static readonly object Gate = new();
    private static JsonObject? _values;
    private static string? _path;
    private static Timer? _saveTimer;

    /// <summary>Raised with the key after every Set or Remove, on the caller's thread.</summary>
    public static event Action<string>? Changed;

    // The Support folder's path without AppPaths.Support's CreateDirectory: this is read on every
    // Get, and the save creates the folder.
    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public static string? GetString(string key)
        => Read(key) is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    public static bool? GetBool(string key)
        => Read(key) is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    public static double? GetDouble(string key)
        => Read(key) is JsonValue v && v.TryGetValue(out double d) ? d : null;

    public static long? GetLong(string key)
        => Read(key) is JsonValue v && v.TryGetValue(out long l) ? l : null;

    /// <summary>A JSON object stored with <see cref="SetObject"/>; default when missing or unreadable.</summary>
    public static T? Get<T>(string key)
    {
        try
        {
            var node = Read(key);
            return node is null ? default : node.Deserialize<T>();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return default;
        }
    }

    public static void Set(string key, string? value) => Write(key, value is null ? null : JsonValue.Create(value));
    public static void Set(string key, bool value) => Write(key, JsonValue.Create(value));
    public static void Set(string key, long value) => Write(key, JsonValue.Create(value));
    public static void Set(string key, double value) => Write(key, JsonValue.Create(value));

    public static void SetObject<T>(string key, T value) => Write(key, JsonSerializer.SerializeToNode(value));

    public static void Remove(string key)
    {
        lock (Gate)
        {
            if (!Load().Remove(key)) return;
            ScheduleSave();
        }
        Changed?.Invoke(key);
    }

    /// <summary>Writes pending changes now (before the app quits or relaunches).</summary>
    public static void Flush()
    {
        lock (Gate)
        {
            _saveTimer?.Dispose();
            _saveTimer = null;
            if (_values is null || _path is null) return;
            try
            {
                AppPaths.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(_values,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Log.Write("Settings", "no se pudieron guardar los ajustes: " + ex.Message);
            }
        }
    }

    private static JsonNode? Read(string key)
    {
        lock (Gate) return Load()[key]?.DeepClone();
    }

    private static void Write(string key, JsonNode? value)
    {
        lock (Gate)
        {
            if (value is null) Load().Remove(key);
            else Load()[key] = value;
            ScheduleSave();
        }
        Changed?.Invoke(key);
    }

    private static void ScheduleSave()
    {
        _saveTimer ??= new Timer(_ => Flush());
        _saveTimer.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    /// <summary>Loads the file on first use, and again when <see cref="AppPaths.Root"/> has moved.</summary>
    private static JsonObject Load()
    {
        var path = FilePath;
        if (_values is not null && path == _path) return _values;
        if (_values is not null) Flush();
        _path = path;
        try
        {
            _values = File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Write("Settings", "ajustes ilegibles, se empieza de cero: " + ex.Message);
            _values = null;
        }
        return _values ??= new JsonObject();
    }
}
