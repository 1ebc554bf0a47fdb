/*
 * Parses wg-quick style text line by line, tracking the current section and building each peer
 * until the next header or the end, then checks the whole: exactly one [Interface], a private key
 * and at least one peer. Keys are held as 32-byte arrays decoded from base64; ToText writes them
 * back in a fixed order, Describe gives a loggable summary without them, and Wipe zeroes them once
 * the caller has applied the config.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace CaldeTo.Core.Protect;

/// <summary>
/// Una configuración WireGuard (formato INI de wg-quick), ya validada campo a campo. Las claves
/// viven en arrays para poder borrarlas con <see cref="Wipe"/> en cuanto se han aplicado.
/// </summary>
public sealed class WireGuardConfig
{
    public required byte[] PrivateKey { get; init; }
    public IReadOnlyList<WireGuardPeer> Peers { get; init; } = Array.Empty<WireGuardPeer>();
    public IReadOnlyList<IpNetwork> Addresses { get; init; } = Array.Empty<IpNetwork>();
    public IReadOnlyList<IPAddress> Dns { get; init; } = Array.Empty<IPAddress>();
    /// <summary>
    /// The same default Parse uses when no MTU line is given.
    /// </summary>
    public int Mtu { get; init; } = 1280;

    /// <summary>
    /// Lee <c>[Interface]</c> (PrivateKey, Address, DNS, MTU; ListenPort se ignora) y cada <c>[Peer]</c>
    /// (PublicKey, PresharedKey, Endpoint, AllowedIPs, PersistentKeepalive). Las demás claves de
    /// wg-quick (PostUp, Table…) no se ejecutan ni se guardan.
    /// </summary>
    /// <exception cref="WireGuardConfigException">Texto corrupto o incompleto.</exception>
    public static WireGuardConfig Parse(string text)
    {
        byte[]? privateKey = null;
        var addresses = new List<IpNetwork>();
        var dns = new List<IPAddress>();
        var mtu = 1280;
        var peers = new List<WireGuardPeer>();
        PeerBuilder? peer = null;
        string? section = null;
        var interfaces = 0;

        // Splitting on '\n' alone is enough for CRLF text, since Trim removes the trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            // Anything after a '#' is a comment, wherever it appears in the line.
            var hash = raw.IndexOf('#');
            var line = (hash >= 0 ? raw[..hash] : raw).Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A header closes the peer being built, so its missing PublicKey is reported here
                // rather than at the end.
                if (peer != null) peers.Add(peer.Build());
                peer = null;
                // Section names are case-insensitive: "[ Peer ]" and "[PEER]" both become "peer".
                section = line[1..^1].Trim().ToLowerInvariant();
                if (section == "interface") interfaces++;
                else if (section == "peer") peer = new PeerBuilder();
                else throw new WireGuardConfigException($"Sección desconocida: {line}");
                continue;
            }

            var eq = line.IndexOf('=');
            // A key-value line before any header, or one with nothing before '=', is rejected.
            if (eq <= 0 || section == null) throw new WireGuardConfigException("Línea no válida en la configuración");
            var key = line[..eq].Trim().ToLowerInvariant();
            var value = line[(eq + 1)..].Trim();

            if (section == "interface")
            {
                // Keys not listed here, such as ListenPort, fall through with no effect; repeated
                // Address or DNS lines add to the lists, while a repeated PrivateKey or MTU keeps
                // the last value.
                switch (key)
                {
                    case "privatekey": privateKey = Key(value, "PrivateKey"); break;
                    case "address": addresses.AddRange(Items<IpNetwork>(value, "Address", IpNetwork.TryParse)); break;
                    case "dns": dns.AddRange(Items<IPAddress>(value, "DNS", HostAddress)); break;
                    case "mtu":
                        // NumberStyles.None refuses signs and spaces, and the value must lie in
                        // 576–65535, so "1420" passes while "+1420" and "500" throw.
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out mtu) || mtu is < 576 or > 65535)
                            throw new WireGuardConfigException("MTU no válido");
                        break;
                }
            }
            else
            {
                switch (key)
                {
                    // peer is never null here, because the only other section value, "peer",
                    // always creates a builder.
                    case "publickey": peer!.PublicKey = Key(value, "PublicKey"); break;
                    case "presharedkey": peer!.PresharedKey = Key(value, "PresharedKey"); break;
                    case "endpoint":
                        if (!WireGuardEndpoint.TryParse(value, out var endpoint)) throw new WireGuardConfigException("Endpoint no válido");
                        peer!.Endpoint = endpoint;
                        break;
                    case "allowedips": peer!.AllowedIPs.AddRange(Items<IpNetwork>(value, "AllowedIPs", IpNetwork.TryParse)); break;
                    case "persistentkeepalive":
                        // "off" and 0 both mean no keepalive, and ToText then omits the line.
                        if (value.Equals("off", StringComparison.OrdinalIgnoreCase)) peer!.Keepalive = 0;
                        else if (!ushort.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out peer!.Keepalive))
                            throw new WireGuardConfigException("PersistentKeepalive no válido");
                        break;
                }
            }
        }
        if (peer != null) peers.Add(peer.Build());

        // Counting headers catches a second [Interface] even though its values were already merged
        // into the first.
        if (interfaces != 1) throw new WireGuardConfigException("Hace falta exactamente una sección [Interface]");
        if (privateKey == null) throw new WireGuardConfigException("Falta PrivateKey");
        if (peers.Count == 0) throw new WireGuardConfigException("Falta [Peer]");
        return new WireGuardConfig { PrivateKey = privateKey, Peers = peers, Addresses = addresses, Dns = dns, Mtu = mtu };
    }

    /// <summary>El texto canónico que se persiste.</summary>
    public string ToText()
    {
        var s = new StringBuilder();
        s.Append("[Interface]\nPrivateKey = ").Append(Convert.ToBase64String(PrivateKey)).Append('\n');
        if (Addresses.Count > 0) s.Append("Address = ").AppendJoin(", ", Addresses).Append('\n');
        if (Dns.Count > 0) s.Append("DNS = ").AppendJoin(", ", Dns).Append('\n');
        // MTU is always written, even when it is the default; empty address, DNS and AllowedIPs
        // lists and absent peer fields are left out.
        s.Append("MTU = ").Append(Mtu.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var p in Peers)
        {
            s.Append("\n[Peer]\nPublicKey = ").Append(Convert.ToBase64String(p.PublicKey)).Append('\n');
            if (p.PresharedKey is { } psk) s.Append("PresharedKey = ").Append(Convert.ToBase64String(psk)).Append('\n');
            if (p.Endpoint is { } e) s.Append("Endpoint = ").Append(e).Append('\n');
            if (p.AllowedIPs.Count > 0) s.Append("AllowedIPs = ").AppendJoin(", ", p.AllowedIPs).Append('\n');
            if (p.PersistentKeepalive != 0) s.Append("PersistentKeepalive = ").Append(p.PersistentKeepalive.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        return s.ToString();
    }

    /// <summary>Pone a cero la clave privada y las precompartidas.</summary>
    public void Wipe()
    {
        Array.Clear(PrivateKey);
        foreach (var p in Peers)
            if (p.PresharedKey is { } psk) Array.Clear(psk);
    }

    /// <summary>Línea para el registro, sin secretos.</summary>
    public string Describe() =>
        $"peers={Peers.Count} " + string.Join(" ", Peers.Select(p =>
            $"[endpoint={p.Endpoint?.ToString() ?? "-"} allowed={string.Join(",", p.AllowedIPs)}{(p.PresharedKey != null ? " psk" : "")} keepalive={p.PersistentKeepalive}]"));

    private static byte[] Key(string value, string name)
    {
        var key = new byte[32];
        // A 32-byte key is 44 base64 characters with one '=' of padding; the length check rejects
        // other sizes before decoding, and written must still be 32.
        if (value.Length != 44 || !Convert.TryFromBase64String(value, key, out var written) || written != 32)
            throw new WireGuardConfigException($"{name} no válida");
        return key;
    }

    /// <summary>Una IP sin prefijo, con las mismas reglas que <see cref="IpNetwork.TryParse"/>.</summary>
    private static bool HostAddress(string? text, out IPAddress address)
    {
        address = IPAddress.None;
        if (text == null || text.Contains('/') || !IpNetwork.TryParse(text, out var network)) return false;
        address = network.Address;
        return true;
    }

    private delegate bool TryParser<T>(string? text, out T value);

    /// <summary>
    /// Commas separate items and blank items are dropped, so "a, ,b" yields two; ToList runs every
    /// parse here, so a bad item throws with its name at once.
    /// </summary>
    private static IEnumerable<T> Items<T>(string value, string name, TryParser<T> parse) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(item =>
            parse(item, out var parsed) ? parsed : throw new WireGuardConfigException($"{name} no válido: {item}")).ToList();

    private sealed class PeerBuilder
    {
        public byte[]? PublicKey, PresharedKey;
        public WireGuardEndpoint? Endpoint;
        public ushort Keepalive;
        public readonly List<IpNetwork> AllowedIPs = new();

        public WireGuardPeer Build() => new()
        {
            PublicKey = PublicKey ?? throw new WireGuardConfigException("Falta PublicKey en [Peer]"),
            PresharedKey = PresharedKey,
            Endpoint = Endpoint,
            PersistentKeepalive = Keepalive,
            AllowedIPs = AllowedIPs,
        };
    }
}
