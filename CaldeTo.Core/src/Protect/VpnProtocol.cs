using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaldeTo.Core.Protect;

/// <summary>Orden del servicio de VPN. <c>Config</c> lleva la configuración WireGuard.</summary>
public sealed class VpnRequest
{
    public int Id { get; set; }
    public string Op { get; set; } = "";
    public string? Config { get; set; }
}

public sealed class VpnStatus
{
    /// <summary>Estado del túnel: <c>disconnected</c>, <c>connecting</c> o <c>connected</c>.</summary>
    public string State { get; set; } = "disconnected";

    /// <summary>Si la configuración persistida fija un túnel activo (sobrevive a reinicios).</summary>
    public bool Installed { get; set; }

    /// <summary>Si el usuario quiere el túnel arriba.</summary>
    public bool WantedUp { get; set; }
    public DateTimeOffset? ConnectedSince { get; set; }

    /// <summary>Último handshake del peer.</summary>
    public DateTimeOffset? LastHandshake { get; set; }
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Shallow copy: the snapshot shares no mutable state only because every property is a string,
    /// value type or nullable value type.
    /// </summary>
    public VpnStatus Clone() => (VpnStatus)MemberwiseClone();
}

/// <summary>Mensaje saliente del servicio: respuesta o notificación.</summary>
public sealed class VpnMessage
{
    public int? Id { get; set; }
    public string? Event { get; set; }
    public bool Ok { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public VpnStatus? Status { get; set; }

    /// <summary>Versión del servicio (<c>ping</c>).</summary>
    public string? Version { get; set; }
    public int? Protocol { get; set; }
}

/// <summary>JSON en línea (NDJSON): <c>camelCase</c>, UTF-8 sin BOM, un mensaje por línea.</summary>
public static class VpnJson
{
    /// <summary>
    /// Name matching is case-sensitive, so peers must send exactly the camelCase names; null
    /// properties are omitted on write rather than sent as null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Serializa un mensaje a una línea UTF-8 terminada en <c>\n</c>.</summary>
    public static byte[] Encode<T>(T value)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        // One extra byte for the '\n' terminator, so a 10-byte payload becomes an 11-byte line.
        var line = new byte[payload.Length + 1];
        payload.CopyTo(line, 0);
        line[^1] = (byte)'\n';
        return line;
    }

    /// <summary>Deserializa una línea (sin el <c>\n</c> final) desde un span; sin alocar la cadena.</summary>
    public static T? Decode<T>(ReadOnlySpan<byte> line) => JsonSerializer.Deserialize<T>(line, Options);

    /// <summary>Escribe un mensaje como una línea y limpia el buffer intermedio.</summary>
    public static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var bytes = Encode(value);
        try
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the write fails or is cancelled, so the serialized message never
            // outlives the call.
            Array.Clear(bytes);
        }
    }
}

/// <summary>Lector de líneas NDJSON sobre un stream de pipe (la línea se borra del buffer en cuanto se consume).</summary>
public sealed class VpnLineReader
{
    private readonly Stream _stream;
    private readonly int _maxLineBytes;
    /// <summary>
    /// Holds raw bytes read from the pipe; it is wiped before every refill so earlier data does not
    /// linger.
    /// </summary>
    private readonly byte[] _buffer = new byte[4096];
    private int _start, _end;
    private readonly MemoryStream _line = new();

    /// <summary>
    /// maxLineBytes bounds the accumulated line, not a single read; a longer line throws instead of
    /// growing memory without limit.
    /// </summary>
    public VpnLineReader(Stream stream, int maxLineBytes = VpnPipe.MaxLineBytes)
    {
        _stream = stream;
        _maxLineBytes = maxLineBytes;
    }

    /// <summary>Próxima línea (sin el <c>\n</c>), o <c>null</c> al final del stream.</summary>
    public async Task<byte[]?> ReadLineAsync(CancellationToken ct)
    {
        // Starts empty even if a previous call threw mid-line, so no leftover fragment is glued
        // onto the next line.
        _line.SetLength(0);
        while (true)
        {
            // Buscar '\n' en lo ya leído.
            while (_start < _end)
            {
                var nl = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                // Bytes up to the newline, or everything left when no newline has arrived yet.
                var chunk = (nl >= 0 ? nl : _end) - _start;
                // Checked before copying, so the accumulated line never exceeds the limit even
                // briefly.
                if (_line.Length + chunk > _maxLineBytes)
                    throw new InvalidDataException("Línea demasiado larga");
                _line.Write(_buffer, _start, chunk);
                _start += chunk;
                if (nl < 0)
                    break;
                // Skips past the newline; the bytes after it stay in _buffer for the next call.
                _start = nl + 1; // descartar el '\n'
                var line = _line.ToArray();
                ClearLine(); // el material de claves no se queda en el buffer intermedio
                // Tolerar "\r\n" por si alguien escribe la línea con CRLF.
                return line.Length > 0 && line[^1] == (byte)'\r' ? line[..^1] : line;
            }

            // Agotado lo leído: limpiar el buffer antes de repoblarlo y leer más.
            Array.Clear(_buffer);
            // Reset before the read, so on EOF (read == 0) _start == _end and the inner loop stays
            // empty.
            _start = 0;
            var read = await _stream.ReadAsync(_buffer, ct).ConfigureAwait(false);
            _end = read;
            if (read == 0)
                break;             // EOF
        }

        // A partial line without '\n' at end of stream is discarded and wiped, never returned.
        ClearLine(); // línea incompleta al EOF, también se borra
        return null;
    }

    private void ClearLine()
    {
        // TryGetBuffer exposes the whole internal array, so the clear also reaches bytes that
        // SetLength alone would leave behind.
        if (_line.TryGetBuffer(out var lineBuf))
            Array.Clear(lineBuf.Array!, lineBuf.Offset, lineBuf.Count);
        _line.SetLength(0);
    }

    /// <summary>Texto UTF-8 de una línea (sólo para mensajes pequeños no sensibles).</summary>
    public static string Text(byte[] line) => System.Text.Encoding.UTF8.GetString(line);
}

/// <summary>Códigos que añade la app por su lado del protocolo.</summary>
public static class VpnProtocol
{
    public static class Codes
    {
        /// <summary>El usuario canceló el cuadro de UAC (Win32 1223): vacío, el shield lo lee como «cancelado».</summary>
        public const string Uac = "";
    }
}
