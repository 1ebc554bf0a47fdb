using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Gallery;

/// Lógica y textos de la galería de Inicio: títulos localizados con `Loc.T`,
/// filtrado por tipo y valor guardado de la agrupación.
public static class GalleryModelExtensions
{
    public static string Title(this GalleryFilter filter) => filter switch
    {
        GalleryFilter.Photos => Loc.T("Fotos"),
        GalleryFilter.Videos => Loc.T("Vídeos"),
        _ => Loc.T("Todo"),
    };

    public static IEnumerable<DavItem> Apply(this GalleryFilter filter, IEnumerable<DavItem> items)
        => filter switch
        {
            GalleryFilter.Photos => items.Where(i => i.IsImage),
            GalleryFilter.Videos => items.Where(i => i.IsVideo),
            _ => items,
        };

    /// <summary>
    /// Any grouping other than Day is stored as "month".
    /// </summary>
    public static string RawValue(this GalleryGrouping grouping) => grouping == GalleryGrouping.Day ? "day" : "month";

    /// <summary>
    /// Null, empty or unknown saved values fall back to Month, so an old or damaged setting still
    /// loads.
    /// </summary>
    public static GalleryGrouping ParseGrouping(string? raw) => raw == "day" ? GalleryGrouping.Day : GalleryGrouping.Month;

    public static string Title(this GalleryGrouping grouping) => grouping == GalleryGrouping.Day ? Loc.T("Días") : Loc.T("Meses");

    public static string SelectTitle(this GalleryGrouping grouping) => grouping == GalleryGrouping.Day ? Loc.T("Seleccionar día") : Loc.T("Seleccionar mes");

    public static string DeselectTitle(this GalleryGrouping grouping) => grouping == GalleryGrouping.Day ? Loc.T("Quitar día") : Loc.T("Quitar mes");
}

/// Sección de la agrupación (día o mes) lista para pintar: id estable del
/// grupo, su título y sus elementos.
public sealed class GallerySection
{
    public GallerySection(int id, string title, IReadOnlyList<DavItem> items)
    {
        Id = id;
        Title = title;
        Items = items;
    }

    public int Id { get; }
    public string Title { get; }
    public IReadOnlyList<DavItem> Items { get; }
}

/// Constantes de la rejilla: espaciado, márgenes laterales, alto del
/// encabezado de sección y lados de las tarjetas según el zoom.
public static class GalleryMetrics
{
    /// Posición de inicio del control de zoom.
    public const int DefaultZoom = 2;
    /// <summary>
    /// Gap in points between cards and rows of the grid.
    /// </summary>
    public const double Spacing = 4;
    /// Aire a ambos lados de la rejilla.
    public const double SideInset = 16;
    public const double HeaderHeight = 44;
    public const double SectionTop = 2;
    public const double SectionBottom 
        = 20;
    /// Lado mínimo de una tarjeta.
    public const double MinSide = 40;

    /// Lado de la miniatura en cada posición del control de zoom, de 0 a 5.
    public static readonly double[] ZoomLevels = { 64, 88, 116, 150, 190, 236 };

    /// <summary>
    /// Out-of-range zoom positions are clamped: -1 gives 64 and 9 gives 236, so a saved zoom can
    /// never index past the array.
    /// </summary>
    public static double Side(int zoom) => ZoomLevels[Math.Clamp(zoom, 0, ZoomLevels.Length - 1)];
}
