using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CaldeTo.VpnService.Native;

/// <summary>
/// Comprobación de la firma Authenticode de un archivo con WinVerifyTrust.
/// </summary>
internal static class Authenticode
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    // El union interno se declara como un puntero: solo se usa pFile.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        /// <summary>
        /// This pointer stands in for the union, and its position must match the native layout.
        /// </summary>
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    /// <summary>
    /// Revocation is not checked. Together with the cache-only flag, verification never goes to the
    /// network.
    /// </summary>
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    // Sin red: solo la caché para las URL.
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>True si el archivo tiene una firma válida de confianza para el SO.</summary>
    public static bool IsTrusted(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };

        // The file info is copied to unmanaged memory because WINTRUST_DATA refers to it by
        // pointer. DestroyStructure frees the marshalled path string.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // A window handle of -1 (INVALID_HANDLE_VALUE) means no interactive window.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);

            // Cerrar el estado, sea cual sea el resultado.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);

            // Only 0 means trusted. Any HRESULT, including "unsigned" or "untrusted root", gives
            // false.
            return result == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>Certificado del firmante, o null si no está firmado.</summary>
    public static X509Certificate2? Signer(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            // This copies the certificate into an X509Certificate2 so the disposed original can be
            // released while the caller owns the copy.
            return new X509Certificate2(cert);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True si la firma es válida Y el firmante tiene el CN indicado.</summary>
    public static bool IsSignedBy(string path, string commonName)
    {
        if (!IsTrusted(path)) return false;
        using var cert = Signer(path);
        return cert != null &&
               string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false), commonName, StringComparison.Ordinal);
    }

    /// <summary>Huella del firmante ya validada.</summary>
    public static string? TrustedSignerThumbprint(string path)
    {
        if (!IsTrusted(path)) return null;
        using var cert = Signer(path);
        return cert?.Thumbprint;
    }
}
