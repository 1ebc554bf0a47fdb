/*
 * Keeps a single saved signature image as a PNG in the support folder and exposes HasSignature as
 * an observable flag. The flag is read from the file's existence at startup and updated by Save
 * and Clear.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Pdf
{
    public sealed partial class SignatureStore : ObservableObject
    {
        public static SignatureStore Shared { get; } = new();

        public static string FilePath => Path.Combine(AppPaths.Support, "signature.png");

        [ObservableProperty] private bool _hasSignature;

        private SignatureStore()
        {
            _hasSignature = File.Exists(FilePath);
        }

        public byte[]? Load()
        {
            try
            {
                // Both a missing file and a read error give null.
                return File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
            }
            catch { return null; }
        }

        public void Save(byte[] png)
        {
            try
            {
                AppPaths.WriteAtomic(FilePath, png);
                // Only reached when the write succeeded; errors leave the flag unchanged.
                HasSignature = true;
            }
            catch { }
        }

        public void Clear()
        {
            try { File.Delete(FilePath); } catch { }
            HasSignature = false;
        }
    }
}
