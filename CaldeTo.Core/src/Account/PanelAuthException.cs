using System.Net.Http;
using System.Text.Json;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Account;

/// <summary>Why the panel rejected a login or did not answer one: bad credentials, the panel's own refusal such as rate limiting, or an answer this client does not understand — each a distinct thing for the person to act on.</summary>
public enum PanelErrorKind { InvalidCredentials, RateLimited, Http, InvalidResponse }

/// <summary>Why the panel would not answer a login. `InvalidCredentials` is the only outcome that is the user's fault; the rest are the panel's or an upgrade's.</summary>
public sealed class PanelAuthException : Exception
{
    public PanelErrorKind Kind { get; }
    /// <summary>The HTTP status for `Http` and `RateLimited` outcomes (429), 0 otherwise.</summary>
    public int StatusCode { get; }
    /// <summary>
    /// Null, not empty, when no detail was given, so callers need one check only.
    /// </summary>
    public string? Detail { get; }

    public PanelAuthException(PanelErrorKind kind, int status = 0, string? detail = null)
        : base(Describe(kind, status, detail))
    {
        Kind = kind;
        StatusCode = status;
        Detail = string.IsNullOrEmpty(detail) ? null : detail;
    }

    private static string Describe(PanelErrorKind kind, int status, string? detail)
    {
        // Detail is appended to HTTP and rate-limit messages only; invalid credentials and
        // malformed answers show none.
        var more = string.IsNullOrEmpty(detail) ? "" : ": " + detail;
        return kind switch
        {
            PanelErrorKind.InvalidCredentials => Loc.T("Credenciales incorrectas"),
            PanelErrorKind.Http => Loc.F("Error del panel (HTTP %lld)", status) + more,
            PanelErrorKind.RateLimited => Loc.T("Demasiados intentos, espera unos minutos") + more,
            _ => Loc.T("Respuesta no válida del panel"),
        };
    }
}
