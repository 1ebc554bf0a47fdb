/*
 * Loads wireguard.dll, optionally after checking its Authenticode signer, and resolves every
 * export once into an unmanaged function pointer. The wrappers call those pointers with an adapter
 * handle (nint) that the caller gets from CreateAdapter and passes to each later call. Native
 * calls that signal failure with 0 are turned into Win32Exception from the last system error. The
 * static Logger callback, registered by EnableLogging, forwards native log lines to ServiceLog.
 */
using System.Runtime.InteropServices;
using CaldeTo.VpnService.Service;

namespace CaldeTo.VpnService.Native;

/// <summary>
/// wireguard.dll, el API WireGuardNT en C. Se carga desde la carpeta del ejecutable.
/// </summary>
internal sealed class WireGuardNt
{
    /// <summary>Punteros a las funciones exportadas, sin marshalling.</summary>
    private readonly unsafe delegate* unmanaged[Stdcall]<char*, char*, Guid*, nint> _createAdapter;
    /// <summary>
    /// Each field is set once in the constructor from Export and called directly with the stdcall
    /// convention, without a marshalling stub.
    /// </summary>
    private readonly unsafe delegate* unmanaged[Stdcall]<char*, nint> _openAdapter;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, void> _closeAdapter;
    private readonly unsafe delegate* unmanaged[Stdcall]<int> _deleteDriver;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, ulong*, void> _getAdapterLuid;
    private readonly unsafe delegate* unmanaged[Stdcall]<uint> _getRunningDriverVersion;
    private readonly unsafe delegate* unmanaged[Stdcall]<delegate* unmanaged[Stdcall]<int, ulong, char*, void>, void> _setLogger;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, int, int> _setAdapterLogging;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, int, int> _setAdapterState;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, byte*, uint, int> _setConfiguration;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, byte*, uint*, int> _getConfiguration;

    public const int AdapterStateDown = 0;
    public const int AdapterStateUp = 1;
    private const int AdapterLogOn = 1;

    private readonly nint _library;
    public string Path { get; }

    private unsafe WireGuardNt(string path, nint library)
    {
        Path = path;
        _library = library;

        // NativeLibrary.GetExport throws if a name is missing, so a DLL that lacks any of these
        // exports fails at construction.
        _createAdapter = (delegate* unmanaged[Stdcall]<char*, char*, Guid*, nint>)Export("WireGuardCreateAdapter");
        _openAdapter = (delegate* unmanaged[Stdcall]<char*, nint>)Export("WireGuardOpenAdapter");
        _closeAdapter = (delegate* unmanaged[Stdcall]<nint, void>)Export("WireGuardCloseAdapter");
        _deleteDriver = (delegate* unmanaged[Stdcall]<int>)Export("WireGuardDeleteDriver");
        _getAdapterLuid = (delegate* unmanaged[Stdcall]<nint, ulong*, void>)Export("WireGuardGetAdapterLUID");
        _getRunningDriverVersion = (delegate* unmanaged[Stdcall]<uint>)Export("WireGuardGetRunningDriverVersion");
        _setLogger = (delegate* unmanaged[Stdcall]<delegate* unmanaged[Stdcall]<int, ulong, char*, void>, void>)Export("WireGuardSetLogger");
        _setAdapterLogging = (delegate* unmanaged[Stdcall]<nint, int, int>)Export("WireGuardSetAdapterLogging");
        _setAdapterState = (delegate* unmanaged[Stdcall]<nint, int, int>)Export("WireGuardSetAdapterState");
        _setConfiguration = (delegate* unmanaged[Stdcall]<nint, byte*, uint, int>)Export("WireGuardSetConfiguration");
        _getConfiguration = (delegate* unmanaged[Stdcall]<nint, byte*, uint*, int>)Export("WireGuardGetConfiguration");
    }

    private nint Export(string name) => NativeLibrary.GetExport(_library, name);

    public static string DefaultPath => System.IO.Path.Combine(AppContext.BaseDirectory, "wireguard.dll");

    /// <summary>
    /// Con <paramref name="requireSignature"/> exige que la DLL lleve la firma de WireGuard LLC.
    /// </summary>
    public static WireGuardNt Load(string? path = null, bool requireSignature = true)
    {
        // With no path given, the DLL next to the executable is used.
        path ??= DefaultPath;
        if (!File.Exists(path)) throw new FileNotFoundException("Falta wireguard.dll", path);
        // The signer is checked before NativeLibrary.Load, so a rejected file is never loaded into
        // the process.
        if (requireSignature && !Authenticode.IsSignedBy(path, "WireGuard LLC"))
            throw new InvalidOperationException("wireguard.dll no lleva una firma válida de WireGuard LLC");

        var library = NativeLibrary.Load(path);
        return new WireGuardNt(path, library);
    }

    /// <summary>
    /// Pasa cada línea del registro nativo al registro del servicio; nunca lanza.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvStdcall) })]
    private static unsafe void Logger(int level, ulong timestamp, char* message)
    {
        // The catch keeps any exception from crossing back into the native caller.
        try
        {
            // The message is read as a NUL-terminated UTF-16 string.
            var text = new string(message);
            // Level 2 gets the ERROR prefix, level 1 gets AVISO, and any other level gets no
            // prefix.
            ServiceLog.Write("[wg] " + (level == 2 ? "ERROR " : level == 1 ? "AVISO " : "") + text);
        }
        catch
        {
        }
    }

    // --- envolturas -----------------------------------------------------------

    public unsafe nint CreateAdapter(string name, string tunnelType, Guid guid)
    {
        // fixed pins both strings. .NET strings end in a NUL, so the pointers are valid C strings,
        // and &guid points at the local copy.
        fixed (char* n = name)
        fixed (char* t = tunnelType)
        {
            var adapter = _createAdapter(n, t, &guid);
            // A zero handle means failure, and the error is read from the last system error.
            if (adapter == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastSystemError());
            return adapter;
        }
    }

    /// <summary>
    /// The native result is not checked here.
    /// </summary>
    public unsafe void SetAdapterLogging(nint adapter) => _setAdapterLogging(adapter, AdapterLogOn);

    /// <summary>"mayor.menor" del controlador cargado, o null si no hay ninguno.</summary>
    public unsafe string? RunningDriverVersion()
    {
        var version = _getRunningDriverVersion();
        // The high 16 bits are the major version and the low 16 the minor; 0x00010002 gives "1.2".
        // A value of 0 means no driver is loaded.
        return version == 0 ? null : $"{version >> 16}.{version & 0xffff}";
    }

    public unsafe void SetConfiguration(nint adapter, byte[] buffer)
    {
        // The whole array is passed, with its length in bytes.
        fixed (byte* b = buffer)
            if (_setConfiguration(adapter, b, (uint)buffer.Length) == 0) throw LastError(nameof(SetConfiguration));
    }

    public unsafe void SetAdapterState(nint adapter, int state)
    {
        if (_setAdapterState(adapter, state) == 0) throw LastError(nameof(SetAdapterState));
    }

    public unsafe ulong GetAdapterLuid(nint adapter)
    {
        ulong luid;
        // The driver writes the LUID into the local through the pointer.
        _getAdapterLuid(adapter, &luid);
        return luid;
    }

    /// <summary>
    /// Taking &amp;Logger is only allowed because Logger is static and marked UnmanagedCallersOnly.
    /// </summary>
    public unsafe void EnableLogging() => _setLogger(&Logger);

    public unsafe void CloseAdapter(nint adapter) => _closeAdapter(adapter);

    /// <summary>La configuración con las estadísticas; el búfer crece mientras el controlador pida más.</summary>
    public unsafe byte[] GetConfiguration(nint adapter)
    {
        const int ERROR_MORE_DATA = 234;
        // Starts with 512 bytes. On ERROR_MORE_DATA the driver writes the required size into size,
        // and the loop allocates again at that size.
        var size = 512u;
        while (true)
        {
            var buffer = new byte[size];
            fixed (byte* b = buffer)
                if (_getConfiguration(adapter, b, &size) != 0) return buffer;
            var error = Marshal.GetLastSystemError();
            // Each failed buffer is wiped before retrying or throwing. Any error other than
            // ERROR_MORE_DATA ends the loop with an exception.
            Array.Clear(buffer);
            if (error != ERROR_MORE_DATA) throw new System.ComponentModel.Win32Exception(error);
        }
    }

    /// <summary>Quita el controlador si ningún adaptador lo usa.</summary>
    public unsafe bool DeleteDriver() => _deleteDriver() != 0;

    private static System.ComponentModel.Win32Exception LastError(string what)
    {
        // The last system error is read right away, before another call can overwrite it.
        var error = Marshal.GetLastSystemError();
        return new System.ComponentModel.Win32Exception(error, $"{what}: {new System.ComponentModel.Win32Exception(error).Message} ({error})");
    }
}
