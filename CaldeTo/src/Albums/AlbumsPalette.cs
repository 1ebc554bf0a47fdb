/*
 * Holds fixed colors and helpers that build colors and brushes for the album views. Resolve
 * returns a tint's light or dark variant, and the dark flag is usually taken from IsDark on an
 * element. The other helpers unpack hex integers, apply alpha, lighten colors and build vertical
 * or diagonal linear gradient brushes from the results.
 */
using Windows.UI;
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Albums;

internal static class AlbumsPalette
{
    public static readonly Color AlsalixBlue = Color.FromArgb(255, 1, 126, 252);
    public static readonly Color AlsalixSky = Color.FromArgb(255, 22, 187, 243);
    public static readonly Color Accent = Color.FromArgb(255, 29, 109, 232);

    /// <summary>
    /// Each tint has a separate light and dark variant; unknown tints fall back to AlsalixBlue in
    /// both themes.
    /// </summary>
    public static Color Resolve(Tint tint, bool dark) => tint switch
    {
        Tint.Red => dark ? Rgb(0xFF453A) : Rgb(0xFF3B30),
        Tint.Orange => dark ? Rgb(0xFF9F0A) : Rgb(0xFF9500),
        Tint.Yellow => dark ? Rgb(0xFFD60A) : Rgb(0xFFCC00),
        Tint.Green => dark ? Rgb(0x32D74B) : Rgb(0x28CD41),
        Tint.Mint => dark ? Rgb(0x66D4CF) : Rgb(0x00C7BE),
        Tint.Teal => dark ? Rgb(0x6AC4DC) : Rgb(0x59ADC4),
        Tint.Cyan => dark ? Rgb(0x5AC8F5) : Rgb(0x55BEF0),
        Tint.Blue => dark ? Rgb(0x0A84FF) : Rgb(0x007AFF),
        Tint.Indigo => dark ? Rgb(0x5E5CE6) : Rgb(0x5856D6),
        Tint.Purple => dark ? Rgb(0xBF5AF2) : Rgb(0xAF52DE),
        Tint.Pink => dark ? Rgb(0xFF375F) : Rgb(0xFF2D55),
        Tint.Brown => dark ? Rgb(0xAC8E68) : Rgb(0xA2845E),
        Tint.Gray => dark ? Rgb(0x98989D) : Rgb(0x8E8E93),
        _ => AlsalixBlue
    };

    public static bool IsDark(FrameworkElement e) => e.ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// Unpacks a 0xRRGGBB integer into an opaque color; the byte casts keep only the low eight bits
    /// of each shift. For example, 0x123456 gives R 0x12, G 0x34, B 0x56.
    /// </summary>
    public static Color Rgb(int rgb) => Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    /// <summary>
    /// Replaces the color's alpha. Opacity is clamped to 0 to 1 and scaled to 0 to 255, and
    /// Math.Round rounds halves to even, so 0.5 gives 127.5, which becomes 128.
    /// </summary>
    public static Color WithAlpha(Color c, double opacity) => Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), c.R, c.G, c.B);
    public static Microsoft.UI.Xaml.Media.SolidColorBrush Solid(Color c, double opacity = 1) => new(WithAlpha(c, opacity));

    /// <summary>
    /// Runs from top to bottom: the top stop is the color lightened by 12 percent, the bottom stop
    /// is the color itself, and both stops share the same opacity.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.LinearGradientBrush Gradient(Color c, double opacity = 1) => new()
    {
        StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1),
        GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = WithAlpha(Lighten(c, 0.12), opacity), Offset = 0 }, new() { Color = WithAlpha(c, opacity), Offset = 1 } }
    };

    /// <summary>
    /// Runs from the top-left corner to the bottom-right corner, and both colors keep their own
    /// alpha.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.LinearGradientBrush Diagonal(Color from, Color to) => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = from, Offset = 0 }, new() { Color = to, Offset = 1 } }
    };

    /// <summary>
    /// Adds the stops in the order given, and offsets run from 0 at the top to 1 at the bottom.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.LinearGradientBrush Vertical(params (double offset, Color color)[] stops)
    {
        var brush = new Microsoft.UI.Xaml.Media.LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1) };
        foreach (var (offset, color) in stops) brush.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Offset = offset, Color = color });
        return brush;
    }

    public static Color Black(double opacity) => WithAlpha(Microsoft.UI.Colors.Black, opacity);
    public static Color White(double opacity) => WithAlpha(Microsoft.UI.Colors.White, opacity);
    /// <summary>
    /// Moves each channel toward 255 by the given fraction and keeps alpha; the byte cast
    /// truncates. For example, R 100 with amount 0.12 gives 100 + 155 × 0.12 = 118.6, which becomes
    /// 118.
    /// </summary>
    public static Color Lighten(Color c, double amount) => Color.FromArgb(c.A, (byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));

    /// <summary>
    /// Both ends follow the theme, because each tint is resolved with the same dark flag.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.LinearGradientBrush BluePurple(bool dark) => Diagonal(Resolve(Tint.Blue, dark), Resolve(Tint.Purple, dark));

    /// <summary>
    /// Looks only in the application-level resources and casts the result to Brush.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Resource(string key) => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];
    /// <summary>
    /// Returns an opaque dark gray for the dark theme and white for the light theme.
    /// </summary>
    public static Color WindowBackground(bool dark) => dark ? Rgb(0x1E1E1E) : Microsoft.UI.Colors.White;
}
