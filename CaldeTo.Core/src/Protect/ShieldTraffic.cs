/*
 * Defines the tunnel's three choices: how much traffic it covers, how strictly it filters, and
 * which threat categories exist. Extension methods turn each choice into the panel's wire string,
 * and the Parse methods turn those strings back into values. They also give localized titles and
 * descriptions through Loc.T, and each type has an All array listing its values in declaration
 * order for display. Filtering depends on the declaration order of ShieldThreat, so reordering
 * that enum changes what each level blocks.
 */
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Protect;

/// <summary>Qué protege el túnel. Nextcloud es el valor por defecto (0): «solo mi nube».</summary>
public enum ShieldTraffic { Nextcloud, DnsOnly, FullTraffic }

/// <summary>Nivel del filtro, de menos a más restrictivo.</summary>
public enum ShieldLevel { None, Basic, Moderate, Strict }

/// <summary>Categorías de amenaza; el orden cuenta para <see cref="ShieldLevelExtensions.Blocks"/>.</summary>
public enum ShieldThreat { Malware, Phishing, Ads, Trackers, Adult }

public static class ShieldTrafficExtensions
{
    /// <summary>
    /// The discard arm covers Nextcloud and also any out-of-range cast value, so such a value
    /// serializes as "nextcloud". ParseTraffic is the inverse and returns null for any other
    /// string.
    /// </summary>
    public static string RawValue(this ShieldTraffic t) => t switch
    {
        ShieldTraffic.DnsOnly => "dns_only",
        ShieldTraffic.FullTraffic => "full_traffic",
        _ => "nextcloud",
    };

    /// <summary>Valor del panel → modo. Tolerante con valores futuros (nulo).</summary>
    public static ShieldTraffic? ParseTraffic(string? raw) => raw switch
    {
        "nextcloud" => ShieldTraffic.Nextcloud,
        "dns_only" => ShieldTraffic.DnsOnly,
        "full_traffic" => ShieldTraffic.FullTraffic,
        _ => null,
    };

    /// <summary>
    /// The Spanish text passed to Loc.T is the lookup key. The fallback arm supplies the text for
    /// Nextcloud.
    /// </summary>
    public static string Title(this ShieldTraffic t) => t switch
    {
        ShieldTraffic.DnsOnly => Loc.T("Navegación segura"),
        ShieldTraffic.FullTraffic => Loc.T("Todo el tráfico"),
        _ => Loc.T("Solo mi nube"),
    };

    public static string Detail(this ShieldTraffic t) => t switch
    {
        ShieldTraffic.DnsOnly => Loc.T("Además filtra las webs peligrosas en todo el PC, sin ralentizarlo."),
        ShieldTraffic.FullTraffic => Loc.T("Todo lo que hace el PC va cifrado por ValbeBex y tu IP queda oculta."),
        _ => Loc.T("Fotos y archivos viajan cifrados. Las demás apps, como siempre."),
    };

    /// <summary>
    /// Only Nextcloud mode skips filtering; DnsOnly and FullTraffic both return true.
    /// ProvisionAsync uses this result to send "none" as the filter level whenever the mode is
    /// Nextcloud.
    /// </summary>
    public static bool Filters(this ShieldTraffic t) => t != ShieldTraffic.Nextcloud;

    /// <summary>
    /// Ordered from the narrowest scope to the widest, matching the enum's declaration.
    /// </summary>
    public static readonly ShieldTraffic[] All =
        [ShieldTraffic.Nextcloud, ShieldTraffic.DnsOnly, ShieldTraffic.FullTraffic];
}

public static class ShieldLevelExtensions
{
    /// <summary>
    /// Unknown values serialize as "none", the least restrictive level.
    /// </summary>
    public static string RawValue(this ShieldLevel l) => l switch
    {
        ShieldLevel.Basic => "basic",
        ShieldLevel.Moderate => "moderate",
        ShieldLevel.Strict => "strict",
        _ => "none",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Basic" or " basic" yields null instead of a level.
    /// </summary>
    public static ShieldLevel? ParseLevel(string? raw) => raw switch
    {
        "none" => ShieldLevel.None,
        "basic" => ShieldLevel.Basic,
        "moderate" => ShieldLevel.Moderate,
        "strict" => ShieldLevel.Strict,
        _ => null,
    };

    public static string Title(this ShieldLevel l) => l switch
    {
        ShieldLevel.Basic => Loc.T("Básico"),
        ShieldLevel.Moderate => Loc.T("Moderado"),
        ShieldLevel.Strict => Loc.T("Estricto"),
        _ => Loc.T("Sin filtro"),
    };

    /// <summary>
    /// Each description adds to the one before, mirroring Blocks. Basic blocks Malware and Phishing
    /// because threat &lt;= Phishing. Moderate adds Ads and Trackers, and Strict adds Adult.
    /// </summary>
    public static string Detail(this ShieldLevel l) => l switch
    {
        ShieldLevel.Basic => Loc.T("Bloquea malware y webs que intentan robarte datos."),
        ShieldLevel.Moderate => Loc.T("Además, anuncios y rastreadores: menos datos y webs más rápidas."),
        ShieldLevel.Strict => Loc.T("Además, contenido para adultos y búsqueda segura."),
        _ => Loc.T("No se bloquea nada: solo se cifra."),
    };

    /// <summary>Filtrado restrictivo: cada nivel añade amenazas sobre el anterior.</summary>
    public static bool Blocks(this ShieldLevel l, ShieldThreat threat) => l switch
    {
        ShieldLevel.Basic => threat <= ShieldThreat.Phishing,
        ShieldLevel.Moderate => threat != ShieldThreat.Adult,
        ShieldLevel.Strict => true,
        _ => false,
    };

    /// <summary>
    /// Ordered from least to most restrictive.
    /// </summary>
    public static readonly ShieldLevel[] All =
        [ShieldLevel.None, ShieldLevel.Basic, ShieldLevel.Moderate, ShieldLevel.Strict];
}

public static class ShieldThreatExtensions
{
    /// <summary>
    /// Malware takes the fallback arm, so unnamed values also get the "Malware" title.
    /// </summary>
    public static string Title(this ShieldThreat t) => t switch
    {
        ShieldThreat.Phishing => Loc.T("Phishing"),
        ShieldThreat.Ads => Loc.T("Anuncios"),
        ShieldThreat.Trackers => Loc.T("Rastreadores"),
        ShieldThreat.Adult => Loc.T("Adultos"),
        _ => Loc.T("Malware"),
    };

    /// <summary>
    /// Same order as the declaration, which Blocks relies on through its &lt;= comparison.
    /// </summary>
    public static readonly ShieldThreat[] All =
        [ShieldThreat.Malware, ShieldThreat.Phishing, ShieldThreat.Ads, ShieldThreat.Trackers, ShieldThreat.Adult];
}
