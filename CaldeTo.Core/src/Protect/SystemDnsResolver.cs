using System.Net;
using System.Runtime.InteropServices;

namespace CaldeTo.Core.Protect;

/// <summary>
/// Resolución DNS por API del sistema (<c>DnsQuery_W</c>), NO por sockets.
/// </summary>
public static class SystemDnsResolver
{
    /// <summary>
    /// DNS type code for an A (IPv4) record.
    /// </summary>
    private const ushort DNS_TYPE_A = 1;
    private const uint DNS_QUERY_STANDARD = 0x00000000;
    /// <summary>
    /// Free type passed to DnsRecordListFree for a record list.
    /// </summary>
    private const int DnsFreeRecordList = 1;

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", ExactSpelling = true,
        CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int DnsQuery_W(
        string name, ushort type, uint options,
        nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree", ExactSpelling = true)]
    private static extern void DnsRecordListFree(nint records, int freeType);

    /// <summary>Resuelve registros A; la lista vuelve vacía si falla o no hay datos.</summary>
    public static Task<List<string>> ResolveIPv4Async(string host) =>
        Task.Run(() => ResolveIPv4(host));

    /// <summary>
    /// Blocking call; ResolveIPv4Async wraps it in Task.Run to keep callers off the thread pool
    /// wait.
    /// </summary>
    public static List<string> ResolveIPv4(string host)
    {
        var ips = new List<string>();
        // A nonzero status or null list returns the empty list without freeing anything, since
        // there is nothing to free.
        if (DnsQuery_W(host, DNS_TYPE_A, DNS_QUERY_STANDARD, nint.Zero,
                out var results, nint.Zero) != 0 || results == nint.Zero)
            return ips;
        // The list is freed in finally even if reading a record throws.
        try
        {
            // DNS_RECORD en x64: pNext (0), pName (8), wType (16), wDataLength, Flags, Ttl,
            // Reserved y, desde el desplazamiento 32, la dirección IPv4 de un registro A.
            for (var rec = results; rec != nint.Zero; rec = Marshal.ReadIntPtr(rec))
            {
                // Non-A records such as CNAMEs in the chain are skipped.
                var type = (ushort)Marshal.ReadInt16(rec, 16);
                if (type != DNS_TYPE_A) continue;
                // The address is stored in network order, which is what IPAddress(long) expects on
                // little-endian Windows.
                var addr = (uint)Marshal.ReadInt32(rec, 32);
                ips.Add(new IPAddress(addr).ToString());
            }
        }
        finally { DnsRecordListFree(results, DnsFreeRecordList); }
        return ips;
    }
}
