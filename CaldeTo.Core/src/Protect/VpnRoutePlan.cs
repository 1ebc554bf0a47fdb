using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace CaldeTo.Core.Protect;

/// <summary>Una ruta de la tabla WireGuard: red canónica CIDR.</summary>
/// <remarks><see cref="PrefixLength"/> vale 0 para la ruta por defecto sin partir; el plan de rutas
/// la entrega partida en mitades (<see cref="VpnRoutePlan.SplitDefault"/>).</remarks>
public readonly record struct IpNetwork(IPAddress Address, int PrefixLength)
{
    public AddressFamily Family => Address.AddressFamily;
    public bool IsIPv4 => Family == AddressFamily.InterNetwork;
    public int MaxPrefix => IsIPv4 ? 32 : 128;

    /// <summary>Parsea CIDR (<c>10.66.0.2/32</c>) o IP de host (<c>10.66.0.2</c> = /32, /128).</summary>
    public static bool TryParse(string? text, out IpNetwork network)
    {
        network = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim();
        var slash = s.IndexOf('/');
        var addressText = slash >= 0 ? s[..slash] : s;
        // Only the address part is parsed, so the "%" scope check does not look at the prefix.
        if (addressText.Contains('%') || !IPAddress.TryParse(addressText, out var address))
            return false; // scope IPv6 no admitido
        if (address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
            return false;

        // En IPv4 sólo se admiten decimales normales: IPAddress.TryParse acepta también
        // octal/hexadecimal legados, que no son lo que escribe WireGuard.
        if (address.AddressFamily == AddressFamily.InterNetwork && addressText.Count(c => c == '.') != 3)
            return false;

        // With no slash, a bare host address gets the full length: /32 for IPv4, /128 for IPv6.
        var maxPrefix = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = maxPrefix;
        if (slash >= 0)
        {
            var prefixText = s[(slash + 1)..];
            // NumberStyles.None plus the digit check rejects signs, spaces and "+8"; leading zeros
            // such as "08" still parse as 8.
            if (prefixText.Length == 0 || !prefixText.All(char.IsAsciiDigit)
                || !int.TryParse(prefixText, NumberStyles.None, CultureInfo.InvariantCulture, out prefix)
                || prefix > maxPrefix)
                return false;
        }

        network = new IpNetwork(address, prefix);
        return true;
    }

    /// <summary>Dirección con los bits de host a cero (203.0.113.31/31 → 203.0.113.30/31).</summary>
    public IpNetwork Normalized()
    {
        var bytes = Address.GetAddressBytes();
        // Clears every bit from PrefixLength to the end; with PrefixLength 0 the whole address
        // becomes zero.
        for (var bit = PrefixLength; bit < bytes.Length * 8; bit++)
            bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
        return new IpNetwork(new IPAddress(bytes), PrefixLength);
    }

    /// <summary>Notación CIDR.</summary>
    public override string ToString() => $"{Address}/{PrefixLength}";
}

/// <summary>Endpoint <c>host:puerto</c> de un peer. Un host IPv6 sin corchetes es ambiguo: se toma
/// el puerto tras el último ':' y el host no debe llevar ninguno.</summary>
public sealed record WireGuardEndpoint(string Host, int Port)
{
    public static bool TryParse(string? text, out WireGuardEndpoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim();
        string host;
        string portText;
        if (s.StartsWith('['))
        {
            var close = s.IndexOf(']');
            // Requires "]:" right after the bracket, so "[::1]" without a port and "[::1]x" are
            // both rejected.
            if (close < 0 || close + 1 >= s.Length || s[close + 1] != ':')
                return false;
            host = s[1..close];
            portText = s[(close + 2)..];
            if (!IPAddress.TryParse(host, out var literal) || literal.AddressFamily != AddressFamily.InterNetworkV6)
                return false;
        }
        else
        {
            var colon = s.LastIndexOf(':');
            // A missing ':' (-1) or an empty host (0) both fail here.
            if (colon <= 0)
                return false;
            host = s[..colon];
            portText = s[(colon + 1)..];
            if (host.Contains(':'))
                return false; // IPv6 sin corchetes: ambiguo, no se admite
        }

        // 253 is the longest DNS name in text form; names are not resolved or checked further.
        if (host.Length == 0 || host.Length > 253 || host.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return false;
        // Parsing into ushort limits the port to 1..65535; 0 and values above 65535 are refused.
        if (!ushort.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port == 0)
            return false;

        endpoint = new WireGuardEndpoint(host, port);
        return true;
    }

    /// <summary>Endpoint en la sintaxis que espera WireGuard: literal IPv6 siempre entre corchetes.</summary>
    public override string ToString() => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";
}

/// <summary>Peer de una configuración WireGuard, ya validado campo a campo.</summary>
public sealed class WireGuardPeer
{
    public required byte[] PublicKey { get; init; }
    public byte[]? PresharedKey { get; init; }
    public WireGuardEndpoint? Endpoint { get; init; }
    public ushort PersistentKeepalive { get; init; }
    public IReadOnlyList<IpNetwork> AllowedIPs { get; init; } = Array.Empty<IpNetwork>();
}

/// <summary>Errores de formato de una configuración WireGuard: entrada corrupta o manipulada.</summary>
public sealed class WireGuardConfigException(string message) : Exception(message);

/// <summary>Plan de direcciones, rutas y DNS del túnel, derivado de una configuración WireGuard.</summary>
public sealed class VpnRoutePlan
{
    /// <summary>Métrica de la interfaz del túnel.</summary>
    public const int InterfaceMetric = 0;
    public IReadOnlyList<IpNetwork> Addresses { get; init; } = Array.Empty<IpNetwork>();
    public IReadOnlyList<IpNetwork> Routes { get; init; } = Array.Empty<IpNetwork>();
    public IReadOnlyList<IPAddress> DnsServers { get; init; } = Array.Empty<IPAddress>();
    public int Mtu { get; init; } = 1280;
    public bool FullTunnelV4 { get; init; }
    public bool FullTunnelV6 { get; init; }

    /// <summary>Si hay servidores DNS para la regla NRPT general (<c>.</c>).</summary>
    public bool UseNrptCatchAll => DnsServers.Count > 0;

    public static VpnRoutePlan From(WireGuardConfig config)
    {
        var routes = new List<IpNetwork>();
        void Add(IpNetwork network)
        {
            if (!routes.Contains(network))
                routes.Add(network);
        }

        var defaultV4 = false;
        var defaultV6 = false;
        foreach (var peer in config.Peers)
        {
            foreach (var network in peer.AllowedIPs)
            {
                var route = network.Normalized();
                // A /0 in any peer marks full tunnel for that family and is never stored unsplit.
                if (route.PrefixLength == 0)
                {
                    if (route.IsIPv4)
                        defaultV4 = true;
                    else
                        defaultV6 = true;
                    // The two /1 halves cover the whole space and are more specific than an
                    // existing /0 default, so they win without deleting it.
                    foreach (var part in SplitDefault(route))
                        Add(part);
                }
                else
                {
                    Add(route);
                }
            }
        }

        // IPv4 antes que IPv6. Orden estable por prefijo.
        routes = routes.OrderBy(r => r.IsIPv4 ? 0 : 1).ThenBy(r => r.PrefixLength).ToList();

        var addresses = new List<IpNetwork>();
        foreach (var address in config.Addresses)
            if (!addresses.Contains(address))
                addresses.Add(address);

        // Duplicates are removed while keeping order, since the order decides the server order in
        // NrptServers.
        var dns = new List<IPAddress>();
        foreach (var server in config.Dns)
            if (!dns.Contains(server))
                dns.Add(server);

        // Un único MTU, el del túnel.
        return new VpnRoutePlan
        {
            Addresses = addresses,
            Routes = routes,
            DnsServers = dns,
            Mtu = config.Mtu,
            FullTunnelV4 = defaultV4,
            FullTunnelV6 = defaultV6,
        };
    }

    /// <summary>/0 partido en dos mitades /1, misma familia; cualquier otro prefijo se devuelve tal cual.</summary>
    public static IpNetwork[] SplitDefault(IpNetwork n)
    {
        if (n.PrefixLength != 0)
            return [n];

        if (!n.IsIPv4)
            return [new IpNetwork(IPAddress.IPv6Any, 1), new IpNetwork(IPAddress.Parse("8000::"), 1)];
        return [new IpNetwork(IPAddress.Parse("0.0.0.0"), 1), new IpNetwork(IPAddress.Parse("128.0.0.0"), 1)];
    }

    /// <summary>Lista de servidores DNS separados por <c>;</c>.</summary>
    public string NrptServers => string.Join(";", DnsServers.Select(d => d.ToString()));

    /// <summary>Servidores DNS de una misma familia.</summary>
    public IEnumerable<IPAddress> DnsServersOf(AddressFamily family) => DnsServers.Where(d => d.AddressFamily == family);

    public string Describe() =>
        $"direcciones={string.Join(",", Addresses)} rutas={string.Join(",", Routes)} dns={string.Join(",", DnsServers)} mtu={Mtu}"
        + (FullTunnelV4 || FullTunnelV6 ? " (todo el tráfico, /0 partido en /1)" : "");
}
