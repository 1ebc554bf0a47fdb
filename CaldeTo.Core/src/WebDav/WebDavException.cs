/*
 * Two exception types for talking to the server. WebDavException is built only through its
 * factories, which set a kind, an HTTP status (0 when not HTTP) and a localised message; IsHttp
 * lets callers filter on a status, as StatAsync does for 404. AlsalixMessageException carries a
 * message that is already final.
 */
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.WebDav;

/// <summary>Fallos al hablar con el servidor WebDAV; los mensajes salen localizados.</summary>
public sealed class WebDavException : Exception
{
    public WebDavErrorKind Kind { get; }
    public int StatusCode { get; }

    /// <summary>
    /// Private so that every instance comes from one of the factories below.
    /// </summary>
    private WebDavException(WebDavErrorKind kind, int status, string message) : base(message)
    {
        Kind = kind;
        StatusCode = status;
    }

    public static WebDavException BadUrl() => new(WebDavErrorKind.BadUrl, 0, Loc.T("Ruta no válida"));
    public static WebDavException Http(int code) => new(WebDavErrorKind.Http, code, Loc.F("Error del servidor (HTTP %lld)", code));
    public static WebDavException Parse() => new(WebDavErrorKind.Parse, 0, Loc.T("Respuesta WebDAV no reconocida"));

    /// <summary>
    /// True only for Http-kind errors with exactly this status.
    /// </summary>
    public bool IsHttp(int code) => Kind == WebDavErrorKind.Http && StatusCode == code;
}

/// <summary>Error con mensaje ya final (traducción + interpolación).</summary>
public sealed class AlsalixMessageException : Exception
{
    public AlsalixMessageException(string message) : base(message) { }
}
