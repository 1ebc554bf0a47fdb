/*
 * Shared building blocks for the search views. SearchUi supplies glyph codes, theme-aware brushes
 * and colours, factory methods for text, dividers and key hints, and culture-aware formatting of
 * dates and numbers. ResultRowView builds one result row up front and repaints it from three flags
 * (selected, hover, folder) each time one of its setters runs. Its name and optional detail line
 * use TrimmedText, a panel that shortens its string at the head or in the middle by
 * binary-searching how many characters fit the width its layout pass hands it.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using Windows.Foundation;
using Color = Windows.UI.Color;
using FontWeight = Windows.UI.Text.FontWeight;

namespace CaldeTo.Views.Search;

internal static class SearchUi
{
    public const string GlyphSearch = "\uE721";
    public const string GlyphClear = "\uEB90";
    public const string GlyphLabel = "\uE721";
    public const string GlyphText = "\uE8FE";
    public const string GlyphPhoto = "\uE91B";
    public const string GlyphVideo = "\uE714";
    public const string GlyphSliders = "\uE9E9";
    public const string GlyphSeal = "\uE930";
    public const string GlyphCheck = "\uE73E";
    public const string GlyphTrash = "\uE74D";
    public const string GlyphCheckCircle = "\uEC61";
    public const string GlyphCircle = "\uEA3A";
    public const string GlyphZoomOut = "\uE71F";
    public const string GlyphZoomFit = "\uE71E";
    public const string GlyphZoomIn = "\uE8A3";
    public const string GlyphChevronRight = "\uE76C";

    /// <summary>
    /// Read on every access, so colours below follow the theme requested at call time; brushes
    /// already handed out keep the colour they were built with.
    /// </summary>
    private static bool Dark => Application.Current.RequestedTheme == ApplicationTheme.Dark;

    /// <summary>
    /// Looks the key up in the application resources and casts the result, so a resource that is
    /// not a Brush throws at the cast.
    /// </summary>
    public static Brush Resource(string key) => (Brush)Application.Current.Resources[key];

    public static Brush Primary => Resource("TextFillColorPrimaryBrush");
    public static Brush Secondary => Resource("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Resource("TextFillColorTertiaryBrush");
    public static Brush Divider => Resource("DividerStrokeColorDefaultBrush");
    public static Brush Accent => Resource("AlsalixAccentBrush");
    public static Brush SheetBackground => Resource("SolidBackgroundFillColorBaseBrush");

    /// <summary>
    /// Opacity is expected in 0..1 and scaled to an alpha byte with truncation, e.g. 0.08 * 255 =
    /// 20.4 gives alpha 20; dark theme tints with white, light theme with black.
    /// </summary>
    public static SolidColorBrush PrimaryOpacity(double opacity)
    {
        return new SolidColorBrush(
            Dark ? Color.FromArgb((byte)(opacity * 255), 255, 255, 255)
                 : Color.FromArgb((byte)(opacity * 255), 0, 0, 0));
    }
    public static SolidColorBrush WhiteOpacity(double opacity)
        => new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), 255, 255, 255));

    public static Color GreenColor => Dark ? Color.FromArgb(255, 48, 209, 88) : Color.FromArgb(255, 52, 199, 89);
    public static Color RedColor => Dark ? Color.FromArgb(255, 255, 69, 58) : Color.FromArgb(255, 255, 59, 48);
    public static Color OrangeColor => Dark ? Color.FromArgb(255, 255, 159, 10) : Color.FromArgb(255, 255, 149, 0);
    public static Color GrayColor => Color.FromArgb(255, 142, 142, 147);

    /// <summary>
    /// Each access builds a new brush from the current theme colour, so callers can change or keep
    /// it without affecting anyone else.
    /// </summary>
    public static SolidColorBrush Green => new(GreenColor);
    public static SolidColorBrush Red => new(RedColor);
    public static SolidColorBrush Orange => new(OrangeColor);
    public static SolidColorBrush Gray => new(GrayColor);

    /// <summary>
    /// Null foreground or weight fall back to the primary text brush and normal weight; text stays
    /// on one line and ends in an ellipsis when it is too wide.
    /// </summary>
    public static TextBlock Text(string text, double size = 14, Brush? foreground = null, FontWeight? weight = null)
        => new()
        {
            Text = text,
            FontSize = size,
            Foreground = foreground ?? Primary,
            FontWeight = weight ?? FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };

    /// <summary>Tabular figures for counters and values that change as a progress animates.</summary>
    public static TextBlock Tabular(TextBlock t)
    {
        // Gives every digit the same advance width, so a counter does not shift sideways as its
        // digits change.
        Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
        return t;
    }

    public static FontFamily Mono { get; } = new("Consolas");
    /// <summary>
    /// Comma-separated family list, so glyphs are looked up in the second font when the first is
    /// not installed.
    /// </summary>
    public static FontFamily Symbols { get; } = new("Segoe Fluent Icons,Segoe MDL2 Assets");

    public static Border HorizontalDivider() => new()
    {
        Height = 1,
        Background = Divider,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    public static Border VerticalDivider() => new()
    {
        Width = 1,
        Background = Divider,
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    public static string AbbreviatedDate(DateTimeOffset date)
    {
        // Converted to the machine's local time first, so day and year are those the user sees,
        // not those of the stored offset.
        DateTimeOffset local = date.ToLocalTime();

        // Some cultures end abbreviated month names with a period; trimming it stops a period
        // landing before the day or year in the patterns below.
        string month = Loc.Culture.DateTimeFormat.GetAbbreviatedMonthName(local.Month).TrimEnd('.');

        // English puts the month first ("Mar 5, YYYY"); every other language gets day, month, year
        // with no comma.
        return Loc.Language == "en"
            ? $"{month} {local.Day}, {local.Year}"
            : $"{local.Day} {month} {local.Year}";
    }

    /// <summary>
    /// Time uses the culture's long pattern when seconds are wanted and the short one otherwise;
    /// the date part comes from AbbreviatedDate, which does its own local conversion.
    /// </summary>
    public static string AbbreviatedDateTime(DateTimeOffset date, bool seconds = false)
    {
        DateTimeOffset local = date.ToLocalTime();
        string time = local.ToString(seconds ? Loc.Culture.DateTimeFormat.LongTimePattern : Loc.Culture.DateTimeFormat.ShortTimePattern, Loc.Culture);

        // English joins date and time with " at ", other languages with a comma.
        return Loc.Language == "en"
            ? $"{AbbreviatedDate(date)} at {time}"
            : $"{AbbreviatedDate(date)}, {time}";
    }

    /// <summary>
    /// Fixed-point with the given number of decimals, e.g. 3.14159 with 2 gives "3.14", using the
    /// culture's decimal separator.
    /// </summary>
    public static string Number(double value, int decimals) => value.ToString("F" + decimals.ToString(), Loc.Culture);

    /// <summary>
    /// "P0" multiplies by 100 and rounds to a whole number, so 0.256 gives 26 with the culture's
    /// percent sign and spacing.
    /// </summary>
    public static string Percent(double value) => value.ToString("P0", Loc.Culture);

    /// <summary>
    /// A small keycap in monospace beside a label, both in the secondary text brush.
    /// </summary>
    public static StackPanel KeyHint(string key, string label) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Border
            {
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(4),
                Background = PrimaryOpacity(0.08),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = key,
                    FontFamily = Mono,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Secondary,
                },
            },
            new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = Secondary,
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };
}

/// <summary>
/// A search result: file icon or thumbnail, trimmed name, detail line, trailing date.
/// Built up front and recoloured on hover and selection.
/// </summary>
internal sealed class ResultRowView : Grid
{
    /// <summary>
    /// Set only by SetGlyph; Refresh recolours it only while it is non-null.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.FontIcon? _glyph;
    private bool _isFolder;
    private bool _selected;
    private bool _hover;
    /// <summary>
    /// Photo rows get a slightly stronger detail colour when selected (0.85 instead of 0.8).
    /// </summary>
    private readonly bool _photo;

    public string Id { get; }

    private readonly Border _background = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6) };
    private readonly Grid _iconBox = new() { Width = 36, Height = 36 };
    /// <summary>
    /// The name is trimmed in the middle so both its start and its end stay visible; the detail
    /// line defaults to head trimming, which keeps the end of the string.
    /// </summary>
    private readonly TrimmedText _name = new() { Trim = TrimmedText.Mode.Middle, TextSize = 14 };
    private readonly TrimmedText _detail = new() { Trim = TrimmedText.Mode.Head, TextSize = 11 };
    /// <summary>
    /// Plain alternative to _detail, used when SetTexts gets no trim mode; it shares the second
    /// line with the reason icon.
    /// </summary>
    private readonly TextBlock _detailPlain = new() { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
    private readonly Microsoft.UI.Xaml.Controls.FontIcon _reasonIcon = new() { FontSize = 11, Visibility = Visibility.Collapsed };
    private readonly TextBlock _date = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Columns are icon (auto), title stack (star, takes the remaining width) and date (auto), so
    /// long names shrink before the date does.
    /// </summary>
    public ResultRowView(string id, bool photo)
    {
        Id = id;
        _photo = photo;
        Margin = new Thickness(8, 0, 8, 0);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(_iconBox);

        var detailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        detailRow.Children.Add(_reasonIcon);
        detailRow.Children.Add(_detailPlain);

        // _detail and detailRow sit in the same grid cell; SetTexts keeps exactly one of them
        // visible.
        var middle = new Grid { Children = { _detail, detailRow } };

        var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { _name, middle } };
        Grid.SetColumn(titleStack, 1);
        grid.Children.Add(titleStack);

        _date.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_date, 2);
        grid.Children.Add(_date);

        _background.Child = grid;
        Children.Add(_background);

        // A transparent brush, unlike a null one, takes part in hit-testing, so hover works over
        // the empty parts of the row too.
        Background = new SolidColorBrush(Colors.Transparent);
        PointerEntered += (_, _) => { _hover = true; Refresh(); };
        PointerExited += (_, _) => { _hover = false; Refresh(); };
        Refresh();
    }

    /// <summary>
    /// Replaces whatever icon is in the box with a 36 by 36 cloud thumbnail; no Refresh is needed
    /// because Refresh does not recolour thumbnails.
    /// </summary>
    public void SetThumb(string relPath, bool isVideo)
    {
        var thumb = new CloudThumb
        {
            IsVideo = isVideo,
            RelPath = relPath,
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6),
        };
        _iconBox.Children.Clear();
        _iconBox.Children.Add(thumb);
    }

    /// <summary>
    /// Replaces the icon box content with a glyph and repaints at once, so the new glyph gets the
    /// colour for the current selection and folder state.
    /// </summary>
    public void SetGlyph(string glyph, bool isFolder)
    {
        _isFolder = isFolder;
        _glyph = new Microsoft.UI.Xaml.Controls.FontIcon
        {
            Glyph = glyph,
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _iconBox.Children.Clear();
        _iconBox.Children.Add(_glyph);
        Refresh();
    }

    public void SetTexts(string name, string detail, TrimmedText.Mode? trim, string date, string? reasonGlyph = null)
    {
        _name.Text = name;
        ToolTipService.SetToolTip(_name, name);

        // A trim mode routes the detail through TrimmedText; null uses the plain TextBlock with an
        // ellipsis at the end.
        if (trim is { } mode)
        {
            _detail.Trim = mode;
            _detail.Text = detail;
            _detail.Visibility = Visibility.Visible;
            _detailPlain.Visibility = Visibility.Collapsed;
        }
        else
        {
            _detailPlain.Text = detail;
            _detailPlain.Visibility = Visibility.Visible;
            _detail.Visibility = Visibility.Collapsed;
        }

        // A null reasonGlyph leaves the reason icon as it was; only a non-null one sets and shows
        // it.
        if (reasonGlyph != null)
        {
            _reasonIcon.Glyph = reasonGlyph;
            _reasonIcon.Visibility = Visibility.Visible;
        }

        _date.Text = date ?? "";
        // A null date collapses the date column, so the title stack takes its width.
        _date.Visibility = date == null ? Visibility.Collapsed : Visibility.Visible;

        Refresh();
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        Refresh();
    }

    private void Refresh()
    {
        // Selection wins over hover: selected rows get the accent fill, hovered ones a faint theme
        // tint, others stay transparent.
        _background.Background = _selected
            ? SearchUi.Accent
            : _hover ? SearchUi.PrimaryOpacity(0.06) : new SolidColorBrush(Colors.Transparent);

        var white = new SolidColorBrush(Colors.White);
        _name.TextForeground = _selected ? white : SearchUi.Primary;

        Brush detailBrush = _selected ? SearchUi.WhiteOpacity(_photo ? 0.85 : 0.8) : SearchUi.Secondary;
        _detail.TextForeground = detailBrush;
        _detailPlain.Foreground = detailBrush;
        _reasonIcon.Foreground = detailBrush;

        _date.Foreground = _selected ? SearchUi.WhiteOpacity(0.8) : SearchUi.Secondary;

        if (_glyph != null)
        {
            // Unselected folder glyphs use the accent colour and other glyphs the secondary one;
            // selected glyphs turn white to match the text.
            _glyph.Foreground = _selected ? white : (_isFolder ? SearchUi.Accent : SearchUi.Secondary);
        }
    }
}

/// <summary>
/// Single-line text that trims at the head or in the middle so that it fits the width it is given.
/// </summary>
internal sealed class TrimmedText : Panel
{
    public enum Mode
    {
        Middle = 0,
        Head = 1,
    }

    private const string Ellipsis = "…";

    public Mode Trim { get; set; }

    private readonly TextBlock _block = new() { TextWrapping = TextWrapping.NoWrap };
    /// <summary>
    /// Never added to the panel; it only measures candidate strings so that _block is not changed
    /// mid-search.
    /// </summary>
    private readonly TextBlock _probe = new() { TextWrapping = TextWrapping.NoWrap };
    private string _full = "";
    /// <summary>
    /// Width the current _block text was composed for; -1 forces the next layout pass to compose
    /// again.
    /// </summary>
    private double _fittedFor = -1;

    public TrimmedText()
    {
        Children.Add(_block);
    }

    public string Text
    {
        get => _full;
        set
        {
            if (_full == (value ?? "")) return;
            _full = value ?? "";
            _fittedFor = -1;
            // Clears any tooltip set on this panel, since it could describe the previous text.
            ToolTipService.SetToolTip(this, null);
            InvalidateMeasure();
        }
    }

    public double TextSize
    {
        get => _block.FontSize;
        set
        {
            _block.FontSize = value;
            _probe.FontSize = value;
            _fittedFor = -1;
            InvalidateMeasure();
        }
    }

    public FontWeight TextWeight
    {
        get => _block.FontWeight;
        set
        {
            _block.FontWeight = value;
            _probe.FontWeight = value;
            _fittedFor = -1;
            InvalidateMeasure();
        }
    }

    /// <summary>
    /// Colour does not affect size, so unlike the other setters this one leaves the fit and the
    /// layout alone.
    /// </summary>
    public Brush TextForeground
    {
        get => _block.Foreground;
        set => _block.Foreground = value;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Fit(availableSize.Width);
        // Measured with unbounded width so DesiredSize is the natural width of the composed text,
        // which is then clamped to the available width.
        _block.Measure(new Size(double.PositiveInfinity, availableSize.Height));

        double width = _block.DesiredSize.Width;
        if (!double.IsInfinity(availableSize.Width))
        {
            width = Math.Min(width, availableSize.Width);
        }

        return new Size(width, _block.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Fits again because the final width can differ from the width given during measure.
        Fit(finalSize.Width);
        _block.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        return finalSize;
    }

    private void Fit(double width)
    {
        // Widths within half a pixel of the last fit reuse the composed text, which avoids
        // repeating the binary search on every layout pass.
        if (Math.Abs(width - _fittedFor) < 0.5) return;
        _fittedFor = width;
        _block.Text = Compose(width);
    }

    private double Measure(string s)
    {
        _probe.Text = s;
        _probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _probe.DesiredSize.Width;
    }

    private string Compose(double width)
    {
        // Infinite width, empty text or text that already fits are returned unchanged.
        if (double.IsInfinity(width) || _full.Length == 0 || Measure(_full) <= width) return _full;

        // Binary search over how many original characters to keep (0 up to Length - 1); it relies
        // on wider strings never measuring narrower. Each step halves the range, so a
        // 100-character string needs about seven measurements.
        int low = 0;
        int high = _full.Length - 1;
        // If no candidate fits, the result is the bare ellipsis.
        string best = Ellipsis;

        while (low <= high)
        {
            int keep = (low + high) / 2;
            string candidate = Cut(keep);
            if (Measure(candidate) <= width)
            {
                best = candidate;
                low = keep + 1;
            }
            else
            {
                high = keep - 1;
            }
        }

        return best;
    }

    private string Cut(int keep)
    {
        // Keeping no characters leaves just the ellipsis.
        if (keep <= 0) return Ellipsis;

        if (Trim == Mode.Head)
        {
            // Head mode keeps the last characters, e.g. "abcdefghij" with keep 4 gives "…ghij".
            return Ellipsis + _full[^Math.Min(keep, _full.Length)..];
        }

        // Middle mode gives the odd extra character to the head: keep 4 gives "ab…ij", keep 5
        // gives "abc…ij", keep 1 gives "a…".
        int head = (keep + 1) / 2;
        int tail = keep / 2;
        return _full[..head] + Ellipsis + (tail <= 0 ? "" : _full[^tail..]);
    }
}
