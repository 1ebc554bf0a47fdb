using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Albums;

/// <summary>Fechas y contadores con el formato de cada idioma: ICU (skeletons) del
/// propio sistema Windows cuando está disponible, con el orden correcto para todos los
/// intervalos de la app: un día, un rango dentro del mes, uno entre meses y uno que cruza
/// el cambio de año. Sin ICU cae a un formato manual equivalente.</summary>
internal static class AlbumFormat
{
    /// <summary>
    /// A single lock guards the native handles, the cache and the missing-ICU flag, so formatters
    /// are never opened or used concurrently.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, IntPtr> Interval = new();
    private static IntPtr _number;
    private static string? _numberLocale;
    private static bool _icuMissing;

    /// <summary>Idioma de la app → locale ICU explícito, para que cada traducción mande y
    /// el formato no dependa del idioma del sistema.</summary>
    private static string IcuLocale => Loc.Language switch
    {
        "ca" => "ca_ES",
        "gl" => "gl_ES",
        "eu" => "eu_ES",
        "en" => "en_US",
        _ => "es_ES"
    };

    /// <summary>
    /// The locale is marshalled as a narrow string. The skeleton is passed as UTF-16 with its
    /// length.
    /// </summary>
    [DllImport("icu.dll", EntryPoint = "udtitvfmt_open", CharSet = CharSet.Unicode)]
    private static extern IntPtr udtitvfmt_open(
        [MarshalAs(UnmanagedType.LPStr)] string locale, string skeleton, int skeletonLength,
        string? tzID, int tzIDLength, ref int status);

    [DllImport("icu.dll", EntryPoint = "udtitvfmt_format", CharSet = CharSet.Unicode)]
    private static extern int udtitvfmt_format(
        IntPtr formatter, double fromDate, double toDate,
        [Out] char[] result, int resultCapacity, IntPtr position, ref int status);

    // unum_* (icu.dll): formatear con el locale EXPLÍCITO del idioma de la app.
    [DllImport("icu.dll", EntryPoint = "unum_open", CharSet = CharSet.Unicode)]
    private static extern IntPtr unum_open(
        int style, IntPtr pattern, int patternLength,
        [MarshalAs(UnmanagedType.LPStr)] string locale, IntPtr parseError, ref int status);

    [DllImport("icu.dll", EntryPoint = "unum_formatInt64", CharSet = CharSet.Unicode)]
    private static extern int unum_formatInt64(
        IntPtr fmt, long number, [Out] char[] result, int resultLength, IntPtr pos, ref int status);

    [DllImport("icu.dll", EntryPoint = "unum_close")]
    private static extern void unum_close(IntPtr fmt);

    /// <summary>"2 de junio de 2026" / "June 2, 2026"…</summary>
    public static string DayMonthYear(DateTimeOffset date)
        => Icu("yMMMMd", date, date)
           ?? date.ToLocalTime().ToString(Loc.Culture.DateTimeFormat.LongDatePattern.Replace("dddd, ", ""), Loc.Culture);

    /// <summary>Rango de un álbum: un día, dentro del mismo mes, entre meses o entre años,
    /// cada uno en su formato — no una casilla por meses ("ene. 13 – 13" para un día).</summary>
    public static string Range(DateTimeOffset a, DateTimeOffset b)
    {
        var la = a.ToLocalTime();
        var lb = b.ToLocalTime();
        // Both ends on the same local day use the single-date path with from == to, so no "13 –
        // 13" range appears.
        if (la.Date == lb.Date)
            return Icu("yMMMd", a, a) ?? ManualDay(la);
        // ICU interval formatting expects from ≤ to. A reversed range gets its end moved one
        // second after its start, so only the start day is shown.
        if (b < a.AddSeconds(1))   // rango desordenado → solo el día de inicio
            b = a.AddSeconds(1);
        return Icu("yMMMd", a, b) ?? ManualRange(la, lb);
    }

    /// <summary>"Junio de 2026" / "June 2026": mes completo + año con CLDR cuando hay ICU y
    /// el mes en mayúscula inicial (estilo de línea de la galería).</summary>
    public static string MonthTitle(int year, int month)
    {
        // Midday local time keeps the value inside day 1 of the requested month when it is
        // converted.
        var d = new DateTimeOffset(new DateTime(year, month, 1, 12, 0, 0, DateTimeKind.Local));
        var s = Icu("yMMMM", d, d) ?? d.ToString("Y", Loc.Culture);
        // An empty result is returned as is, so s[0] is never read.
        return s.Length == 0 ? s : char.ToUpper(s[0], Loc.Culture) + s[1..];
    }

    /// <summary>Contador con el formato decimal ICU del idioma de la app. Sin ICU: en
    /// español por debajo de 10000 sin separador de miles ("4157"); en el resto, el
    /// formato de número del idioma.</summary>
    public static string Count(long n)
    {
        lock (Gate)
        {
            if (!_icuMissing)
                try
                {
                    // The number formatter is reopened when the app language changes. The old
                    // handle is closed first so only one is ever held.
                    if (_number == IntPtr.Zero || _numberLocale != IcuLocale)
                    {
                        if (_number != IntPtr.Zero) unum_close(_number);
                        var st0 = 0;
                        _number = unum_open(1 /* UNUM_DECIMAL */, IntPtr.Zero, 0, IcuLocale, IntPtr.Zero, ref st0);
                        _numberLocale = IcuLocale;
                        // The handle is cleared before throwing, so the next call opens a fresh
                        // formatter instead of using a failed one.
                        if (st0 > 0) { _number = IntPtr.Zero; throw new InvalidOperationException(); }
                    }
                    var buf = new char[64];
                    var st = 0;
                    var written = unum_formatInt64(_number, n, buf, buf.Length, IntPtr.Zero, ref st);
                    if (st <= 0 && written > 0)
                        return new string(buf, 0, written);
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    // A missing icu.dll or entry point disables ICU for good, for dates as well as
                    // counts. Any other failure falls back only for this call.
                    _icuMissing = true;
                }
                catch
                {
                    // Error de ICU: formato manual.
                }
        }

        // Spanish counts under 10000 have no thousands separator: 4157 stays "4157", while 12000
        // becomes "12.000".
        if (Loc.Language == "es" && Math.Abs(n) < 10000L)
            return n.ToString(CultureInfo.InvariantCulture);
        return n.ToString("N0", Loc.Culture);
    }

    /// <summary>Formato de intervalo ICU (skeleton) del idioma de la app: orden y separador
    /// nativos ("13 ene – 13 ene 2026" en es, "Jan 13 – Jan 13, 2026" en en, "May 31 – Jun 1,
    /// 2026"…). Null si ICU no está disponible (se usa el formato manual).</summary>
    private static string? Icu(string skeleton, DateTimeOffset from, DateTimeOffset to)
    {
        lock (Gate)
        {
            if (_icuMissing) return null;
            try
            {
                // The cache key joins locale and skeleton, so switching the app language opens new
                // formatters rather than reusing the previous language's.
                var key = IcuLocale + "|" + skeleton;
                if (!Interval.TryGetValue(key, out var f))
                {
                    var st = 0;
                    f = udtitvfmt_open(IcuLocale, skeleton, skeleton.Length, null, 0, ref st);
                    // Only status > 0 is an ICU error. Negative values are warnings, and the
                    // formatter is still used.
                    if (st > 0 || f == IntPtr.Zero) return null;  // error de ICU o locale: formato manual
                    // Cached handles are kept for the life of the process and never closed.
                    Interval[key] = f;
                }
                var buf = new char[128];
                var status = 0;
                // ICU dates are milliseconds since the Unix epoch, passed as double.
                var n = udtitvfmt_format(f, from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds(), buf, buf.Length, IntPtr.Zero, ref status);
                // ICU returns the length it needed, even when that is larger than the buffer.
                // Math.Min keeps new string inside the 128 chars actually filled.
                return status > 0 || n <= 0 ? null : new string(buf, 0, Math.Min(n, buf.Length));
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _icuMissing = true;
                return null;
            }
        }
    }

    // Sin ICU: abreviado de día "13 ene." → se le corta el punto para casar con el intervalo ICU.
    private static string Abbrev(DateTimeOffset d)
        => Loc.Culture.DateTimeFormat.GetAbbreviatedMonthName(d.Month).TrimEnd('.');

    /// <summary>
    /// Day, then month abbreviation, then year, as in "13 ene 2026".
    /// </summary>
    private static string ManualDay(DateTimeOffset d) => $"{d.Day} {Abbrev(d)} {d.Year}";

    private static string ManualRange(DateTimeOffset a, DateTimeOffset b)
    {
        // Same month: "13–15 ene 2026". Same year: "31 may – 1 jun 2026". Otherwise both days are
        // given in full.
        if (a.Year == b.Year && a.Month == b.Month) return $"{a.Day}–{b.Day} {Abbrev(b)} {b.Year}";
        if (a.Year == b.Year) return $"{a.Day} {Abbrev(a)} – {b.Day} {Abbrev(b)} {b.Year}";
        return ManualDay(a) + " – " + ManualDay(b);
    }
}
