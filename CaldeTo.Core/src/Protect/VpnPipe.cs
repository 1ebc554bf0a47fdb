namespace CaldeTo.Core.Protect;

// Fixed contract values shared by the VPN components.
public static class VpnPipe
{
    // Named pipe `\\.\pipe\CaldeTo.Vpn` — the UI⇄service control channel.
    public const string PipeName = "CaldeTo.Vpn";

    // Windows service name, display name and executable.
    public const string ServiceName = "CaldeToVpn";
    /// <summary>
    /// Display name and executable name are used with the service name when installing or locating
    /// the service.
    /// </summary>
    public const string ServiceDisplayName = "CaldeTo VPN";
    public const string ServiceExeName = "CaldeTo.VpnService.exe";

    // Version of the pipe protocol.
    public const int ProtocolVersion = 1;

    // Max accepted message length in bytes.
    public const int MaxLineBytes = 65536;
}

/// <summary>
/// Tunnel state names sent to the UI; values are compared as exact strings.
/// </summary>
public static class VpnStates
{
    public const string Disconnected = "disconnected";
    public const string Connecting = "connecting";
    public const string Connected = "connected";
    public const string Reasserting = "reasserting";
    public const string Disconnecting = "disconnecting";
}
