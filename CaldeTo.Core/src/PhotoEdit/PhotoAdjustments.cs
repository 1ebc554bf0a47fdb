/*
 * Holds immutable photo-edit settings in which every zero or default value means no change, so
 * neutrality checks reduce to comparing against the None and Identity singletons. PhotoAdjustments
 * and PhotoGeometry are records with value equality, and PhotoAdjustments equality reaches into
 * HslMix, which compares its three band arrays element by element. HslMix is copy-on-write: With
 * clones all arrays before writing one entry, so shared instances never change. PhotoStyle lists
 * named presets, each a PhotoAdjustments built with an object initializer.
 */
namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Ajustes editables de una foto. 0 es el identity: <see cref="None"/> no
/// cambia ni un solo píxel.
/// </summary>
public sealed record PhotoAdjustments
{
    /// <summary>
    /// Neutrality is detected by record equality with this default instance, so any new property
    /// must default to its neutral value or IsNeutral and IsNeutralTone stop holding for untouched
    /// settings.
    /// </summary>
    public static PhotoAdjustments None { get; } = new();

    public double Exposure { get; init; }
    public double Contrast { get; init; }
    public double Highlights { get; init; }
    public double Shadows { get; init; }
    public double Whites { get; init; }
    public double Blacks { get; init; }
    public double Temperature { get; init; }
    public double Tint { get; init; }
    public double Vibrance { get; init; }
    public double Saturation { get; init; }
    /// <summary>
    /// Compared through HslMix.Equals, so a separately built all-zero mix still equals None.
    /// </summary>
    public HslMix Mix { get; init; } = HslMix.None;
    public double Clarity { get; init; }
    public double Dehaze { get; init; }
    public double Vignette { get; init; }
    public double Grain { get; init; }
    public double Texture { get; init; }
    public double Sharpness { get; init; }
    public bool Monochrome { get; init; }
    public PhotoGeometry Geometry { get; init; } = PhotoGeometry.Identity;

    /// <summary>La paleta no retoca ningún píxel (geometría aparte).</summary>
    public bool IsNeutralTone => this with { Geometry = PhotoGeometry.Identity } == None;

    /// <summary>El identity absoluto: no retoca ni un píxel ni rota/recorta.</summary>
    public bool IsNeutral => this == None;
}

/// <summary>
/// Paleta de color por banda en Hue, Saturation y Luminance. Neutro = todo 0.
/// </summary>
public sealed class HslMix : IEquatable<HslMix>
{
    /// <summary>Bandas por canal.</summary>
    public const int Bands = 8;

    public static HslMix None { get; } = new();

    /// <summary>
    /// Only With writes to these arrays, and only on a fresh copy, which keeps None and any other
    /// shared instance unchanged.
    /// </summary>
    private readonly double[] _hue = new double[Bands];
    private readonly double[] _sat = new double[Bands];
    private readonly double[] _lum = new double[Bands];

    /// <summary>
    /// Valid bands are 0 to 7; any other index throws IndexOutOfRangeException.
    /// </summary>
    public double Hue(int band) => _hue[band];
    public double Saturation(int band) => _sat[band];
    public double Luminance(int band) => _lum[band];

    public bool IsNeutral =>
        _hue.All(v => v == 0) && _sat.All(v => v == 0) && _lum.All(v => v == 0);

    /// <summary>
    /// Channel 0 is hue and 1 is saturation; every other value, negative ones included, selects
    /// luminance.
    /// </summary>
    public double Get(int channel, int band) => channel switch
    {
        0 => _hue[band],
        1 => _sat[band],
        _ => _lum[band],
    };

    public HslMix With(int channel, int band, double value)
    {
        // Copying all three arrays before the write leaves the receiver untouched; for example,
        // With(1, 3, 20) returns a mix whose saturation band 3 is 20 while every other value
        // matches the original.
        var copy = new HslMix();
        Array.Copy(_hue, copy._hue, Bands);
        Array.Copy(_sat, copy._sat, Bands);
        Array.Copy(_lum, copy._lum, Bands);
        var target = channel switch
        {
            0 => copy._hue,
            1 => copy._sat,
            _ => copy._lum,
        };
        target[band] = value;
        return copy;
    }

    public HslMix Without(int channel)
    {
        // Clears one channel by chaining With across all 8 bands, allocating a new copy per band.
        // Because it uses the same channel switch, any channel other than 0 or 1 clears luminance.
        var m = this;
        for (var b = 0; b < Bands; b++)
        {
            m = m.With(channel, b, 0);
        }

        return m;
    }

    public bool Equals(HslMix? other) =>
        other is not null
        && _hue.SequenceEqual(other._hue)
        && _sat.SequenceEqual(other._sat)
        && _lum.SequenceEqual(other._lum);

    public override bool Equals(object? obj) => Equals(obj as HslMix);

    /// <summary>
    /// Hashes each band's three values in a fixed order, so arrays that Equals accepts always
    /// produce the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        var h = default(HashCode);
        for (var b = 0; b < Bands; b++)
        {
            h.Add(_hue[b]);
            h.Add(_sat[b]);
            h.Add(_lum[b]);
        }

        return h.ToHashCode();
    }
}

/// <summary>
/// Geometría no destructiva: giros, volteos, enderezado y recorte.
/// </summary>
public sealed record PhotoGeometry
{
    /// <summary>
    /// No turns, no flip, no straightening, and a crop of 0, 0, 1, 1 covering the whole frame.
    /// </summary>
    public static PhotoGeometry Identity { get; } = new();

    /// <summary>Giros de 90°.</summary>
    public int QuarterTurns { get; init; }
    public bool FlipHorizontal { get; init; }

    /// <summary>Enderezado fino, encima de los giros de 90°.</summary>
    public double Straighten { get; init; }

    /// <summary>Recorte en fracciones 0 … 1.</summary>
    public double CropX { get; init; }
    public double CropY { get; init; }
    /// <summary>
    /// Defaulting to 1 makes the default crop the full image; zero here would describe an empty
    /// crop.
    /// </summary>
    public double CropWidth { get; init; } = 1;
    public double CropHeight { get; init; } = 1;

    /// <summary>
    /// The 0.0001 tolerance ignores rounding noise, so a CropX of 0.00005 reports no crop even
    /// though IsIdentity, which uses exact equality, is then false.
    /// </summary>
    public bool HasCrop =>
        CropX > 0.0001
        || CropY > 0.0001
        || CropWidth < 0.9999
        || CropHeight < 0.9999;

    public bool IsIdentity => this == Identity;

    /// <summary>Ancho×alto resultantes tras los giros de <see cref="QuarterTurns"/>.</summary>
    public (int Width, int Height) Oriented(int width, int height) =>
        QuarterTurns % 2 == 1 ? (height, width) : (width, height);
}

/// <summary>Un estilo prehecho: una instantánea nombrada de ajustes.</summary>
public sealed record PhotoStyle(string Key, string Title, PhotoAdjustments Values)
{
    /// <summary>
    /// Each preset sets only tone fields, leaving Mix and Geometry at their neutral defaults; the
    /// two monochrome entries combine the flag with contrast, clarity, black-level or grain
    /// changes.
    /// </summary>
    public static IReadOnlyList<PhotoStyle> All { get; } =
    [
        new PhotoStyle("original", "Original", PhotoAdjustments.None),
        new PhotoStyle("vivid", "Vivo", new PhotoAdjustments
        {
            Contrast = 16, Saturation = 14, Vibrance = 14, Blacks = -6,
        }),
        new PhotoStyle("warm", "Cálido", new PhotoAdjustments
        {
            Temperature = 22, Tint = 4, Vibrance = 12, Contrast = 6,
        }),
        new PhotoStyle("cool", "Frío", new PhotoAdjustments
        {
            Temperature = -22, Tint = -3, Vibrance = 8, Contrast = 8,
        }),
        new PhotoStyle("dramatic", "Dramático", new PhotoAdjustments
        {
            Contrast = 30, Highlights = -35, Shadows = 20, Clarity = 35, Vibrance = -8, Vignette = -25,
        }),
        new PhotoStyle("matte", "Mate", new PhotoAdjustments
        {
            Contrast = -18, Blacks = 28, Highlights = -12, Saturation = -12, Grain = 12,
        }),
        new PhotoStyle("film", "Película", new PhotoAdjustments
        {
            Contrast = 10, Blacks = 18, Temperature = 8, Saturation = -14, Grain = 25, Vignette = -15,
        }),
        new PhotoStyle("bw", "B/N", new PhotoAdjustments
        {
            Monochrome = true, Contrast = 15, Clarity = 15,
        }),
        new PhotoStyle("bwSoft", "B/N suave", new PhotoAdjustments
        {
            Monochrome = true, Contrast = -10, Blacks = 15, Grain = 15,
        }),
    ];
}
