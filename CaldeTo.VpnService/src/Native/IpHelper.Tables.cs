using System.Net;
using System.Net.Sockets;

namespace CaldeTo.VpnService.Native;

/// <summary>Las tablas de direcciones y rutas de una interfaz, y la conversión de SOCKADDR_INET.</summary>
internal static partial class IpHelper
{
    /// <summary>Las direcciones unicast de la interfaz <paramref name="luid"/>.</summary>
    public static List<MIB_UNICASTIPADDRESS_ROW> GetAddresses(ulong luid, ushort family)
    {
        Check(GetUnicastIpAddressTable(family, out var table), nameof(GetUnicastIpAddressTable));
        return Rows<MIB_UNICASTIPADDRESS_ROW>(table, r => r.InterfaceLuid == luid);
    }

    /// <summary>Las rutas de la interfaz <paramref name="luid"/>.</summary>
    public static List<MIB_IPFORWARD_ROW2> GetRoutes(ulong luid, ushort family)
    {
        Check(GetIpForwardTable2(family, out var table), nameof(GetIpForwardTable2));
        return Rows<MIB_IPFORWARD_ROW2>(table, r => r.InterfaceLuid == luid);
    }

    /// <summary>
    /// Las tablas MIB son <c>ULONG NumEntries</c> y, alineadas a 8 bytes, las filas; la tabla se libera
    /// siempre con FreeMibTable.
    /// </summary>
    private static unsafe List<T> Rows<T>(nint table, Func<T, bool> keep) where T : unmanaged
    {
        try
        {
            var count = *(uint*)table;
            var rows = (T*)(table + 8);
            var list = new List<T>();
            for (var i = 0; i < count; i++)
                if (keep(rows[i])) list.Add(rows[i]);
            return list;
        }
        finally
        {
            FreeMibTable(table);
        }
    }

    public unsafe partial struct SOCKADDR_INET
    {
        public static SOCKADDR_INET From(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
                return new SOCKADDR_INET { Family = AF_INET, V4Address = BitConverter.ToUInt32(bytes) };
            var value = new SOCKADDR_INET { Family = AF_INET6, V6ScopeId = (uint)address.ScopeId };
            for (var i = 0; i < 16; i++) value.V6Address[i] = bytes[i];
            return value;
        }

        /// <summary>null si la familia no es IPv4 ni IPv6.</summary>
        public IPAddress? ToAddress()
        {
            if (Family == AF_INET) return new IPAddress(V4Address);
            if (Family != AF_INET6) return null;
            var bytes = new byte[16];
            for (var i = 0; i < 16; i++) bytes[i] = V6Address[i];
            return new IPAddress(bytes, V6ScopeId);
        }
    }
}
