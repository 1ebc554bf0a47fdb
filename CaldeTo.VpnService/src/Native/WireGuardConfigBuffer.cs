/*
 * Serializes a WireGuardConfig and its resolved endpoints into one flat little-endian buffer: an
 * 80-byte interface header, then each 136-byte peer record followed directly by that peer's
 * 24-byte allowed-IP records. Build writes this layout. WriteSockaddr and ReadSockaddr convert
 * endpoints to and from the 28-byte address slot inside a peer record. ReadStats walks a buffer of
 * the same layout, using each peer's allowed-IP count to find the next peer. Every reader and
 * writer shares the size and offset constants, so changing one value affects all of them.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Service;

namespace CaldeTo.VpnService.Native;

/// <summary>
/// Builds the byte buffer wireguard-nt expects for its configuration calls: a WIREGUARD_INTERFACE
/// followed by each WIREGUARD_PEER and that peer's WIREGUARD_ALLOWED_IP records, all little-endian.
/// The byte layout here and the readers below are the wire contract with wireguard.dll.
/// </summary>
internal static class WireGuardConfigBuffer
{
    // sizeof(WIREGUARD_INTERFACE).
    public const int InterfaceSize = 80;
    // sizeof(WIREGUARD_PEER); the endpoint slot is the embedded 28-byte SOCKADDR_INET.
    public const int PeerSize = 136;
    // sizeof(WIREGUARD_ALLOWED_IP) (address @0, AddressFamily @16, Cidr @18).
    public const int AllowedIpSize = 24;

    // WIREGUARD_INTERFACE offsets.
    private const int IfFlags = 0, IfListenPort = 4, IfPrivateKey = 6, IfPublicKey = 38, IfPeersCount = 72;
    // WIREGUARD_PEER offsets.
    private const int PeerFlags = 0, PeerPublicKey = 8, PeerPresharedKey = 40, PeerKeepalive = 72, PeerEndpoint = 76, PeerTx = 104, PeerRx = 112, PeerHandshake = 120, PeerAllowedCount = 128;
    // WIREGUARD_ALLOWED_IP offsets.
    private const int AipAddress = 0, AipFamily = 16, AipCidr = 18;

    private const uint InterfaceHasPrivateKey = 1u << 1, InterfaceReplacePeers = 1u << 3;
    private const uint PeerHasPublicKey = 1u << 0, PeerHasPresharedKey = 1u << 1, PeerHasKeepalive = 1u << 2, PeerHasEndpoint = 1u << 3, PeerReplaceAllowedIps = 1u << 5;

    public const ushort AfInet = 2;
    public const ushort AfInet6 = 23;

    public static byte[] Build(WireGuardConfig config, IReadOnlyList<IPEndPoint?> endpoints)
    {
        // One peer with two allowed IPs gives 80 + 136 + 2 × 24 = 264 bytes.
        int total = InterfaceSize + config.Peers.Sum(p => PeerSize + AllowedIpSize * p.AllowedIPs.Count);
        // A new array is zero-filled, so any field this method does not write stays zero.
        var buffer = new byte[total];
        var span = buffer.AsSpan();

        // WIREGUARD_INTERFACE: flags, listen port, private key, peer count.
        BinaryPrimitives.WriteUInt32LittleEndian(span, InterfaceHasPrivateKey | InterfaceReplacePeers);
        BinaryPrimitives.WriteUInt16LittleEndian(span[IfListenPort..], 0);
        config.PrivateKey.CopyTo(span[IfPrivateKey..]);
        // ReadStats reads the peer count back from this same offset.
        BinaryPrimitives.WriteUInt32LittleEndian(span[IfPeersCount..], (uint)config.Peers.Count);

        int ptr = InterfaceSize;
        for (int index = 0; index < config.Peers.Count; index++)
        {
            WireGuardPeer peer = config.Peers[index];
            // Endpoints are matched to peers by index. If the list is shorter than the peer list,
            // the extra peers get null and no endpoint flag.
            IPEndPoint? endpoint = index < endpoints.Count ? endpoints[index] : null;
            Span<byte> target = span.Slice(ptr, PeerSize);
            // These three bits are always set. The preshared-key and endpoint bits are added below
            // only when those values exist.
            uint flags = PeerHasPublicKey | PeerHasKeepalive | PeerReplaceAllowedIps;
            peer.PublicKey.CopyTo(target[PeerPublicKey..]);
            if (peer.PresharedKey is { } psk) { flags |= PeerHasPresharedKey; psk.CopyTo(target[PeerPresharedKey..]); }
            BinaryPrimitives.WriteUInt16LittleEndian(target[PeerKeepalive..], peer.PersistentKeepalive);
            if (endpoint is not null) { flags |= PeerHasEndpoint; WriteSockaddr(target.Slice(PeerEndpoint, 28), endpoint); }
            // The flags go to offset 0 only after every optional bit has been collected.
            BinaryPrimitives.WriteUInt32LittleEndian(target, flags);
            BinaryPrimitives.WriteUInt32LittleEndian(target[PeerAllowedCount..], (uint)peer.AllowedIPs.Count);
            // The allowed-IP records for this peer start right after the peer record, and
            // ReadStats depends on that adjacency.
            ptr += PeerSize;

            foreach (IpNetwork network in peer.AllowedIPs)
            {
                Span<byte> aip = span.Slice(ptr, AllowedIpSize);
                IpNetwork n = network.Normalized();
                // An IPv4 address fills only 4 of the 16 address bytes, and the rest stay zero
                // from the array allocation.
                n.Address.GetAddressBytes().CopyTo(aip[AipAddress..]);
                BinaryPrimitives.WriteUInt16LittleEndian(aip[AipFamily..], n.IsIPv4 ? AfInet : AfInet6);
                aip[AipCidr] = (byte)n.PrefixLength;
                ptr += AllowedIpSize;
            }
        }
        return buffer;
    }

    /// <summary>Encodes an endpoint into a 28-byte SOCKADDR_INET slot (big-endian port).</summary>
    public static void WriteSockaddr(Span<byte> target, IPEndPoint endpoint)
    {
        // Clearing first leaves unused bytes at zero. For IPv4 that is bytes 8–27, and for IPv6 it
        // is bytes 4–7.
        target.Clear();
        byte[] address = endpoint.Address.GetAddressBytes();
        // Any family other than InterNetwork takes the IPv6 layout.
        if (endpoint.AddressFamily == AddressFamily.InterNetwork)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(target, AfInet);
            // The port is written in network byte order, so 51820 (0xCA6C) is stored as 0xCA,
            // 0x6C.
            BinaryPrimitives.WriteUInt16BigEndian(target[2..], (ushort)endpoint.Port);
            address.CopyTo(target[4..]);
        }
        else
        {
            BinaryPrimitives.WriteUInt16LittleEndian(target, AfInet6);
            BinaryPrimitives.WriteUInt16BigEndian(target[2..], (ushort)endpoint.Port);
            address.CopyTo(target[8..]);
            // The IPv6 scope id is stored at offset 24, where ReadSockaddr reads it back.
            BinaryPrimitives.WriteUInt32LittleEndian(target[24..], (uint)endpoint.Address.ScopeId);
        }
    }

    /// <summary>Decodes a 28-byte SOCKADDR_INET slot back to an endpoint, or null when unset.</summary>
    public static IPEndPoint? ReadSockaddr(ReadOnlySpan<byte> source)
    {
        ushort family = BinaryPrimitives.ReadUInt16LittleEndian(source);
        int port = BinaryPrimitives.ReadUInt16BigEndian(source[2..]);
        if (family == AfInet)
        {
            return new IPEndPoint(new IPAddress(source.Slice(4, 4)), port);
        }
        if (family == AfInet6)
        {
            return new IPEndPoint(new IPAddress(source.Slice(8, 16), BinaryPrimitives.ReadUInt32LittleEndian(source[24..])), port);
        }
        // A cleared slot with family 0, or any unknown family, decodes to null.
        return null;
    }

    /// <summary>Sums interface I/O and the freshest handshake from a config buffer (tunnel stats).</summary>
    public static TunnelStats ReadStats(ReadOnlySpan<byte> buffer)
    {
        long rx = 0, tx = 0;
        ulong newest = 0;
        // The peer count is taken from the buffer itself, not from a config.
        uint peerCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[IfPeersCount..]);
        int ptr = InterfaceSize;
        // The loop stops at the declared count or when a full peer record would run past the
        // buffer, so a short buffer yields partial totals instead of throwing.
        for (uint index = 0; index < peerCount && ptr + PeerSize <= buffer.Length; index++)
        {
            var target = buffer.Slice(ptr, PeerSize);
            // The unsigned 64-bit counters are cast to long before they are summed.
            tx += (long)BinaryPrimitives.ReadUInt64LittleEndian(target[PeerTx..]);
            rx += (long)BinaryPrimitives.ReadUInt64LittleEndian(target[PeerRx..]);
            newest = Math.Max(newest, BinaryPrimitives.ReadUInt64LittleEndian(target[PeerHandshake..]));
            // The pointer skips the peer record and its allowed-IP records. A peer with 3 allowed
            // IPs advances 136 + 72 = 208 bytes.
            ptr += PeerSize + AllowedIpSize * (int)BinaryPrimitives.ReadUInt32LittleEndian(target[PeerAllowedCount..]);
        }
        // A zero handshake value means no handshake was seen, so the time is null. Any other value
        // is read as a Windows file time.
        return new TunnelStats(rx, tx, newest == 0 ? null : DateTimeOffset.FromFileTime((long)newest));
    }
}
