namespace CaldeTo.VpnService.Service;

/// <summary>
/// Fallo del túnel con su código de <see cref="CaldeTo.Core.Protect.VpnErrorCodes"/>; viaja a la app en
/// <c>errorCode</c>.
/// </summary>
internal sealed class TunnelException : Exception
{
    public string Code { get; }

    public TunnelException(string code, string message) : base(message) => Code = code;

    public TunnelException(string code, string message, Exception inner) : base(message, inner) => Code = code;
}

/// <summary>Bytes recibidos y enviados por el túnel y el último handshake del peer.</summary>
internal readonly record struct TunnelStats(long RxBytes, long TxBytes, DateTimeOffset? LastHandshake);
