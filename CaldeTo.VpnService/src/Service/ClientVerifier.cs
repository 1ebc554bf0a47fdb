using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using CaldeTo.VpnService.Native;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// Comprueba el proceso al otro lado del pipe: solo se admite un ejecutable firmado por el mismo
/// firmante que el servicio. Un servicio sin firmar (una compilación local) admite solo ejecutables
/// de su carpeta o de la superior, que es donde la app lo instala.
/// </summary>
internal static class ClientVerifier
{
    public readonly record struct Result(bool Ok, string? Reason);

    public static Result Verify(SafePipeHandle pipe)
    {
        try
        {
            if (!GetNamedPipeClientProcessId(pipe, out var pid))
                return new(false, "sin pid del cliente");
            using var process = Process.GetProcessById((int)pid);
            var image = process.MainModule?.FileName;
            if (image == null) return new(false, $"pid {pid} sin ejecutable");

            var own = Environment.ProcessPath!;
            var ownSigner = Authenticode.TrustedSignerThumbprint(own);
            if (ownSigner != null)
                return Authenticode.TrustedSignerThumbprint(image) == ownSigner
                    ? new(true, null)
                    : new(false, $"{image} no lleva la firma del servicio");

            var ownDir = Path.GetDirectoryName(own)!;
            var clientDir = Path.GetDirectoryName(image);
            return string.Equals(clientDir, ownDir, StringComparison.OrdinalIgnoreCase)
                || string.Equals(clientDir, Path.GetDirectoryName(ownDir), StringComparison.OrdinalIgnoreCase)
                ? new(true, null)
                : new(false, $"{image} no está junto al servicio");
        }
        catch (Exception e)
        {
            return new(false, e.Message);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
}
