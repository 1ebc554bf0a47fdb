/*
 * Saves, loads and deletes string secrets by key: on Windows through the advapi32 credential calls
 * with a prefixed target name, elsewhere through one JSON dictionary file rewritten whole on every
 * change. Each public method checks the platform first and returns from the Windows branch, so the
 * file and its lock are only touched off Windows.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CaldeTo.Core.Infrastructure;

/// <summary>
/// Secrets kept out of <see cref="AppSettings"/>: on Windows a generic credential of the user's
/// Credential Manager ("CaldeTo:{key}"); elsewhere (tests) a user-only file under
/// <see cref="AppPaths.Support"/>.
/// </summary>
public static class CredentialStore
{
    private const string TargetPrefix = AppPaths.AppFolderName + ":";
    private static readonly object Gate = new();

    public static void SaveString(string key, string value, string account)
    {
        if (OperatingSystem.IsWindows())
        {
            var blob = Encoding.Unicode.GetBytes(value);
            // Pinned so the address handed to CredWrite stays fixed until the call returns; the
            // finally frees it even when the write throws.
            var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
            try
            {
                var cred = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = TargetPrefix + key,
                    UserName = account,
                    CredentialBlob = handle.AddrOfPinnedObject(),
                    CredentialBlobSize = blob.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                };
                // A failed write is only logged with the last Win32 error, so callers see no
                // failure.
                if (!CredWrite(ref cred, 0))
                    Log.Write("Credentials", "CredWrite falló: " + Marshal.GetLastPInvokeError());
            }
            finally { handle.Free(); }
            return;
        }
        // The lock keeps the read-modify-write of the file whole within this process, so two saves
        // don't drop each other's keys.
        lock (Gate)
        {
            var all = ReadFile();
            all[key] = value;
            WriteFile(all);
        }
    }

    public static string? LoadString(string key)
    {
        if (OperatingSystem.IsWindows())
        {
            if (!CredRead(TargetPrefix + key, CRED_TYPE_GENERIC, 0, out var ptr)) return null;
            try
            {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
                // The size is in bytes of UTF-16 text, so it is halved for the character count:
                // "abc" is stored as 6 bytes and read back as 3 characters.
                return cred.CredentialBlobSize == 0 ? ""
                    : Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2);
            }
            finally { CredFree(ptr); }
        }
        lock (Gate) return ReadFile().GetValueOrDefault(key);
    }

    public static void Delete(string key)
    {
        if (OperatingSystem.IsWindows())
        {
            // The result is ignored, so deleting a key that was never saved is silent.
            CredDelete(TargetPrefix + key, CRED_TYPE_GENERIC, 0);
            return;
        }
        lock (Gate)
        {
            var all = ReadFile();
            if (all.Remove(key)) WriteFile(all);
        }
    }

    private static string FilePath => Path.Combine(AppPaths.Support, "credentials.json");

    private static Dictionary<string, string> ReadFile()
    {
        try
        {
            // A missing, unreadable or malformed file reads as empty, and the next save then
            // replaces it with only the new entry.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    private static void WriteFile(Dictionary<string, string> all)
    {
        AppPaths.WriteAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(all));
        // Restricts the file to its owner after each write.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types must follow the native CREDENTIALW layout, since the struct is
    /// marshalled by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
