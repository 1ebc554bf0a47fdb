/*
 * Configures one network adapter, identified by its LUID, through iphlpapi. The public setters
 * reconcile state: SetAddresses and SetRoutes read the adapter's current rows, delete the ones not
 * in the wanted list, then create every wanted entry and treat "already exists" as success.
 * SetMetricAndMtu and SetDns use GetInterface, which returns null when the adapter has no
 * interface for a family. In that case they skip the work instead of failing. Every checked native
 * result goes through Check, which turns a nonzero code into a Win32Exception naming the call.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CaldeTo.Core.Protect;

namespace CaldeTo.VpnService.Native;

/// <summary>
/// iphlpapi.dll: direcciones en la interfaz, rutas, métrica, MTU y DNS del adaptador propio.
/// Las estructuras siguen la disposición de Windows.
/// </summary>
internal static partial class IpHelper
{
    /// <summary>
    /// Passing AF_UNSPEC to the table reads returns both IPv4 and IPv6 rows in one pass.
    /// </summary>
    public const ushort AF_UNSPEC = 0;
    public const ushort AF_INET = 2;
    public const ushort AF_INET6 = 23;

    public const int ERROR_SUCCESS = 0;
    public const int ERROR_NOT_FOUND = 1168;
    public const int ERROR_OBJECT_ALREADY_EXISTS = 5010;

    /// <summary>
    /// Routes created here are tagged with this protocol, and SetRoutes deletes only rows carrying
    /// it, so routes that Windows adds for the addresses are left alone.
    /// </summary>
    private const int MIB_IPPROTO_NETMGMT = 3;       // las rutas estáticas
    private const int IpDadStatePreferred = 4;
    private const uint DNS_INTERFACE_SETTINGS_VERSION1 = 1;
    /// <summary>
    /// Bit flags that are ORed into DNS_INTERFACE_SETTINGS.Flags: NAMESERVER selects the NameServer
    /// field, and IPV6 makes the call apply to the IPv6 list.
    /// </summary>
    private const ulong DNS_SETTING_IPV6 = 0x1;
    private const ulong DNS_SETTING_NAMESERVER = 0x2;

    /// <summary>La luid es la identidad estable; el índice solo lo necesitan Route.exe y netsh.</summary>
    public static uint IndexOf(ulong luid)
    {
        // Check throws when the LUID no longer maps to an interface, so callers never get a stale
        // index.
        Check(ConvertInterfaceLuidToIndex(ref luid, out var index), nameof(ConvertInterfaceLuidToIndex));
        return index;
    }

    /// <summary>El GUID bajo HKLM\SYSTEM\CurrentControlSet\Control\Network\{4d36e972-…}.</summary>
    public static Guid GuidOf(ulong luid)
    {
        Check(ConvertInterfaceLuidToGuid(ref luid, out var guid), nameof(ConvertInterfaceLuidToGuid));
        return guid;
    }

    // --- estructuras --------------------------------------------------------

    [StructLayout(LayoutKind.Explicit, Size = 28)]
    public unsafe partial struct SOCKADDR_INET
    {
        /// <summary>
        /// IPv4 and IPv6 views share bytes from offset 4 onward. Family says which view is valid,
        /// and 28 bytes is the size of the larger IPv6 form.
        /// </summary>
        [FieldOffset(0)] public ushort Family;            // sin_family (host byte order)
        [FieldOffset(2)] public ushort PortNetworkOrder;  // sin_port / sin6_port (network order)
        [FieldOffset(4)] public uint V4Address;           // in_addr (network byte order)
        [FieldOffset(4)] public uint V6FlowInfo;          // sin6_flowinfo
        [FieldOffset(8)] public fixed byte V6Address[16]; // sin6_addr
        [FieldOffset(24)] public uint V6ScopeId;          // sin6_scope_id

        public static SOCKADDR_INET Unspecified(ushort family) => new() { Family = family };
    }

    /// <summary>
    /// Offsets and Size must match the native row exactly, because the whole struct is passed by
    /// reference and a wrong offset makes the API read another field.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public struct MIB_UNICASTIPADDRESS_ROW
    {
        [FieldOffset(0)] public SOCKADDR_INET Address;
        /// <summary>
        /// The offset jumps from 28 to 32 because the ulong LUID is aligned to 8 bytes.
        /// </summary>
        [FieldOffset(32)] public ulong InterfaceLuid;
        [FieldOffset(40)] public uint InterfaceIndex;
        [FieldOffset(44)] public int PrefixOrigin;
        [FieldOffset(48)] public int SuffixOrigin;
        [FieldOffset(52)] public uint ValidLifetime;      // 0xffffffff: infinito
        [FieldOffset(56)] public uint PreferredLifetime;
        [FieldOffset(60)] public byte OnLinkPrefixLength;
        [FieldOffset(61)] public byte SkipAsSource;
        [FieldOffset(64)] public int DadState;
        [FieldOffset(68)] public uint ScopeId;
        [FieldOffset(72)] public long CreationTimeStamp;
    }

    [StructLayout(LayoutKind.Explicit, Size = 104)]
    public struct MIB_IPFORWARD_ROW2
    {
        [FieldOffset(0)] public ulong InterfaceLuid;
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public SOCKADDR_INET DestinationPrefix;
        [FieldOffset(40)] public byte DestinationPrefixLength;
        [FieldOffset(44)] public SOCKADDR_INET NextHop;
        [FieldOffset(72)] public byte SitePrefixLength;
        [FieldOffset(76)] public uint ValidLifetime;
        [FieldOffset(80)] public uint PreferredLifetime;
        [FieldOffset(84)] public uint Metric;
        [FieldOffset(88)] public int Protocol;
        [FieldOffset(92)] public byte Loopback;
        [FieldOffset(93)] public byte AutoconfigureAddress;
        [FieldOffset(94)] public byte Publish;
        [FieldOffset(95)] public byte Immortal;
        [FieldOffset(96)] public uint Age;
        [FieldOffset(100)] public int Origin;
    }

    /// <summary>
    /// Only the fields used here are declared. The 168 bytes still travel whole, so bytes filled in
    /// by GetIpInterfaceEntry go back unchanged through SetIpInterfaceEntry.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    public struct MIB_IPINTERFACE_ROW
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(8)] public ulong InterfaceLuid;
        [FieldOffset(16)] public uint InterfaceIndex;
        [FieldOffset(44)] public byte UseAutomaticMetric;
        [FieldOffset(144)] public uint SitePrefixLength;
        [FieldOffset(148)] public uint Metric;
        [FieldOffset(152)] public uint NlMtu;
        [FieldOffset(156)] public byte Connected;
    }

    /// <summary>
    /// The strings are raw pointers that the caller allocates and frees. Pointer fields left unset
    /// stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DNS_INTERFACE_SETTINGS
    {
        public uint Version;
        public ulong Flags;
        public nint Domain;
        public nint NameServer;   // direcciones separadas por comas
        public nint SearchList;
        public uint RegistrationEnabled, RegisterAdapterName, EnableLLMNR, QueryAdapterName;
        public nint ProfileNameServer;
    }

    // --- llamadas -----------------------------------------------------------

    [DllImport("iphlpapi.dll")] private static extern void InitializeUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row);
    [DllImport("iphlpapi.dll")] private static extern int CreateUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row);
    [DllImport("iphlpapi.dll")] private static extern int DeleteUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row);
    [DllImport("iphlpapi.dll")] private static extern int GetUnicastIpAddressTable(ushort family, out nint table);

    [DllImport("iphlpapi.dll")] private static extern void InitializeIpForwardEntry(ref MIB_IPFORWARD_ROW2 row);
    [DllImport("iphlpapi.dll")] private static extern int CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);
    [DllImport("iphlpapi.dll")] private static extern int DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);
    [DllImport("iphlpapi.dll")] private static extern int GetIpForwardTable2(ushort family, out nint table);
    [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(nint table);

    [DllImport("iphlpapi.dll")] private static extern void InitializeIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);
    [DllImport("iphlpapi.dll")] private static extern int GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);
    [DllImport("iphlpapi.dll")] private static extern int SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    [DllImport("iphlpapi.dll")] private static extern int ConvertInterfaceLuidToGuid(ref ulong luid, out Guid guid);
    [DllImport("iphlpapi.dll")] private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

    [DllImport("iphlpapi.dll")] private static extern int SetInterfaceDnsSettings(Guid iface, ref DNS_INTERFACE_SETTINGS settings);
    [DllImport("dnsapi.dll")] private static extern bool DnsFlushResolverCache();

    // --- envolturas ---------------------------------------------------------

    /// <summary>null si la interfaz todavía no existe.</summary>
    public static MIB_IPINTERFACE_ROW? GetInterface(ulong luid, ushort family)
    {
        var row = new MIB_IPINTERFACE_ROW();
        // Initialize fills in the defaults first. Family and LUID are then set as the key that
        // GetIpInterfaceEntry looks up.
        InitializeIpInterfaceEntry(ref row);
        row.Family = family;
        row.InterfaceLuid = luid;

        var error = GetIpInterfaceEntry(ref row);
        // A missing interface is an expected state here, not an error, so it maps to null while
        // every other failure throws.
        if (error == ERROR_NOT_FOUND) return null;
        Check(error, nameof(GetIpInterfaceEntry));
        return row;
    }

    /// <summary>
    /// Métrica y MTU. Windows pone a la interfaz nueva la misma métrica que el resto, lo que
    /// puede pasar el tráfico por delante del adaptador propio. Si la métrica automática está
    /// activa manda sobre <see cref="MIB_IPINTERFACE_ROW.Metric"/>.
    /// </summary>
    public static void SetMetricAndMtu(ulong luid, ushort family, uint metric, uint mtu)
    {
        var row = GetInterface(luid, family);
        // If the adapter has no interface for this family, nothing is changed.
        if (row is null) return;

        var value = row.Value;
        // Automatic metric is switched off so that the Metric value written below takes effect.
        value.UseAutomaticMetric = 0;
        value.Metric = metric;
        value.NlMtu = mtu;
        if (family == AF_INET) value.SitePrefixLength = 0;
        Check(SetIpInterfaceEntry(ref value), nameof(SetIpInterfaceEntry));
    }

    /// <summary>
    /// Deja exactamente estas direcciones: añade las que faltan y quita las del adaptador que
    /// sobran (cambio de red, o después de un reinicio en el que se han reusado).
    /// </summary>
    public static void SetAddresses(ulong luid, IEnumerable<IpNetwork> addresses)
    {
        // The list is materialized once because it is searched for every existing row and then
        // walked again.
        var wanted = addresses.ToList();

        foreach (var row in GetAddresses(luid, AF_UNSPEC))
        {
            var existing = row.Address.ToAddress();
            // IPv6 link-local addresses and rows that do not convert to an address are never
            // deleted, even when they are not wanted.
            if (existing is null || existing.IsIPv6LinkLocal) continue;
            if (wanted.Any(w => w.Address.Equals(existing) && w.PrefixLength == row.OnLinkPrefixLength)) continue;

            // A copy is needed because a foreach variable cannot be passed by ref.
            var stale = row;
            DeleteUnicastIpAddressEntry(ref stale);
        }

        foreach (var network in wanted)
        {
            var row = new MIB_UNICASTIPADDRESS_ROW();
            InitializeUnicastIpAddressEntry(ref row);
            row.InterfaceLuid = luid;
            row.Address = SOCKADDR_INET.From(network.Address);
            row.OnLinkPrefixLength = (byte)network.PrefixLength;
            // Sin esperar a DAD: la dirección queda utilizable en el acto.
            row.DadState = IpDadStatePreferred;

            var error = CreateUnicastIpAddressEntry(ref row);
            // ERROR_OBJECT_ALREADY_EXISTS is expected for addresses the first loop kept, so it is
            // not checked.
            if (error != ERROR_OBJECT_ALREADY_EXISTS) Check(error, $"{nameof(CreateUnicastIpAddressEntry)} {network}");
        }
    }

    /// <summary>
    /// Deja exactamente estas rutas estáticas: añade las que faltan y quita las que sobran.
    /// </summary>
    public static void SetRoutes(ulong luid, IReadOnlyList<IpNetwork> routes, bool ipv6Available)
    {
        // When IPv6 is not available, IPv6 routes are dropped from the wanted list. Any existing
        // static IPv6 route on the adapter is then deleted by the loop below.
        var wanted = routes.Where(r => r.IsIPv4 || ipv6Available).ToList();

        // Solo las estáticas: las demás rutas del adaptador las crea y las quita Windows
        // junto con las direcciones.
        foreach (var row in GetRoutes(luid, AF_UNSPEC))
        {
            if (row.Protocol != MIB_IPPROTO_NETMGMT) continue;
            if (row.DestinationPrefix.ToAddress() is not { } address) continue;
            // A row is kept when an equal IpNetwork, built from the row's prefix and length, is in
            // the wanted list.
            if (wanted.Contains(new IpNetwork(address, row.DestinationPrefixLength))) continue;

            var stale = row;
            DeleteIpForwardEntry2(ref stale);
        }

        foreach (var route in wanted)
        {
            var row = new MIB_IPFORWARD_ROW2();
            InitializeIpForwardEntry(ref row);
            row.InterfaceLuid = luid;
            row.DestinationPrefix = SOCKADDR_INET.From(route.Address);
            row.DestinationPrefixLength = (byte)route.PrefixLength;
            // An unspecified next hop of the route's family makes the route on-link through this
            // adapter.
            row.NextHop = SOCKADDR_INET.Unspecified(route.IsIPv4 ? AF_INET : AF_INET6);
            // With a route metric of 0, the interface metric set by SetMetricAndMtu decides the
            // route's priority.
            row.Metric = 0;
            row.Protocol = MIB_IPPROTO_NETMGMT;

            var error = CreateIpForwardEntry2(ref row);
            // Routes kept by the first loop come back as already existing, and that result is
            // ignored.
            if (error != ERROR_OBJECT_ALREADY_EXISTS) Check(error, $"{nameof(CreateIpForwardEntry2)} {route}");
        }
    }

    /// <summary>
    /// Los resolutores del adaptador propio, IPv4 e IPv6 por separado. La lista IPv6 vacía
    /// solo se escribe si el adaptador tiene IPv6.
    /// </summary>
    public static void SetDns(ulong luid, IEnumerable<IPAddress> servers)
    {
        // SetInterfaceDnsSettings identifies the adapter by GUID, not by LUID.
        var iface = GuidOf(luid);
        foreach (var (family, ipv6) in new[] { (AddressFamily.InterNetwork, false), (AddressFamily.InterNetworkV6, true) })
        {
            var list = string.Join(",", servers.Where(s => s.AddressFamily == family).Select(s => s.ToString()));
            if (ipv6 && list.Length == 0 && GetInterface(luid, AF_INET6) is null) continue;

            // The struct holds a raw pointer, so the list is copied to unmanaged UTF-16 memory and
            // freed in finally, once the call has returned.
            var buffer = Marshal.StringToHGlobalUni(list);
            try
            {
                // The IPv6 bit is added only in the second pass, so each list goes to its own
                // family.
                var settings = new DNS_INTERFACE_SETTINGS
                {
                    Version = DNS_INTERFACE_SETTINGS_VERSION1,
                    Flags = DNS_SETTING_NAMESERVER | (ipv6 ? DNS_SETTING_IPV6 : 0),
                    NameServer = buffer
                };
                Check(SetInterfaceDnsSettings(iface, ref settings), nameof(SetInterfaceDnsSettings));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>Para que el cambio valga en el acto y no quede cacheado el servidor viejo.</summary>
    public static void FlushDnsCache()
    {
        // Any exception and the returned bool are both discarded, so a failed flush never
        // interrupts the caller.
        try { DnsFlushResolverCache(); } catch { }
    }

    private static void Check(int error, string what)
    {
        if (error == ERROR_SUCCESS) return;
        // The message combines the operation, the system text for the code and the number itself,
        // e.g. "SetIpInterfaceEntry: … (87)".
        throw new Win32Exception(error, $"{what}: {new Win32Exception(error).Message} ({error})");
    }
}
