using System.Runtime.InteropServices;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Sync;

/// <summary>
/// Impide que el PC se duerma mientras CaldeTo está sincronizando.
///
/// Se usa la API nueva (PowerCreateRequest + PowerRequestSystemRequired) con fallback a
/// SetThreadExecutionState (ES_SYSTEM_REQUIRED) cuando no se puede crear o activar
/// la petición. La retención se libera en Set(false).
/// </summary>
public sealed class SleepGuard
{
    private readonly string _reason;
    private nint _request;
    private bool _active;

    /// <summary>Razón visible/telemetrizable por Windows.</summary>
    public SleepGuard(string reason) => _reason = reason;

    /// <summary>Pedir o liberar la retención de sueño.</summary>
    public void Set(bool active)
    {
        // Repeated calls with the same value do nothing. The flag changes before any native call,
        // so a failed call still records the requested state.
        if (active == _active) return;
        _active = active;

        try
        {
            if (active)
            {
                // The request handle is created once and reused for every later activation.
                if (_request == nint.Zero)
                {
                    var ctx = new REASON_CONTEXT
                    {
                        Version = 0u,
                        Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING,
                        SimpleReasonString = _reason,
                    };
                    _request = PowerCreateRequest(ref ctx);
                    // PowerCreateRequest signals failure with -1. Turning that into zero sends
                    // the check below to the fallback, and the next activation tries to create the request
                    // again.
                    if (_request == new nint(-1)) _request = nint.Zero;   // INVALID_HANDLE_VALUE
                }

                if (_request == nint.Zero || !PowerSetRequest(_request, PowerRequestSystemRequired))
                    SetThreadExecutionStateFallback(on: true);
            }
            else if (_request != nint.Zero)
            {
                // Clearing keeps the handle open so the next Set(true) can reuse it.
                PowerClearRequest(_request, PowerRequestSystemRequired);
            }
            else
            {
                // Passing ES_CONTINUOUS alone resets the thread's state and drops the
                // system-required flag.
                SetThreadExecutionStateFallback(on: false);
            }
        }
        catch (Exception ex) { Log.Write("Sync", "petición de energía: " + ex.Message); }
    }

    private static void SetThreadExecutionStateFallback(bool on)
    {
        // These flags apply to the calling thread. ES_CONTINUOUS keeps them in force until the
        // next call.
        SetThreadExecutionState(on
            ? unchecked(ES_CONTINUOUS | ES_SYSTEM_REQUIRED)
            : ES_CONTINUOUS);
    }

    // --- P/Invoke kernel32 (.NET 5+: System.Runtime.InteropServices) ---

    private const uint POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x0001u;
    private const int PowerRequestSystemRequired = 1;
    private const uint ES_CONTINUOUS = 0x80000000u;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001u;

    /// <summary>
    /// The field order and Unicode marshalling must match the native REASON_CONTEXT simple-string
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct REASON_CONTEXT
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref REASON_CONTEXT context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint request, int type);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

}
