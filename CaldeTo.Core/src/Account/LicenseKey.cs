using System.Security.Cryptography;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Account;

/// <summary>
/// The installation's license key, kept in <see cref="AppSettings"/> under `license_key`.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "CALDETOWIN-";
    private const string Key = "license_key";
    /// <summary>
    /// 36 symbols over 15 characters: about 77.5 bits of randomness per key.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// The installation's key, generated and remembered on the first ask. A stored value that
    /// does not start with <see cref="Prefix"/> is replaced.
    /// </summary>
    public static string GetOrCreate()
    {
        var existing = AppSettings.GetString(Key);
        // Ordinal comparison: the stored value is compared byte for byte.
        if (existing is not null && existing.StartsWith(Prefix, StringComparison.Ordinal))
            return existing;

        // A cryptographic generator, uniform over the alphabet.
        var chars = new char[15];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        var key = Prefix + new string(chars);
        // Persisted before returning so later calls return this same key.
        AppSettings.Set(Key, key);
        return key;
    }
}
