/*
 * A static style kit for the sync screens. It holds a theme-aware palette, a mapping from a
 * SyncStatus phase to a tint and a glyph, the headline and detail sentences built from SyncCenter
 * and SyncOverall, and small factories for text, icons, cards, rows and headers. Theme-dependent
 * colors read the shared Dark flag each time they are evaluated, so UseTheme must run before
 * elements are built. Brushes already created do not change when Dark changes later, so a page has
 * to rebuild its elements after a theme switch.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Sync;
using System;
using System.Collections.Generic;
using Windows.UI.Text;
using Windows.UI;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// One face for every sync surface: tint and symbol per phase, one headline sentence,
/// one set of surfaces.
/// </summary>
public static class SyncUi
{
    /// <summary>
    /// Whether the window running this UI renders the dark theme — set from the page's
    /// effective theme before any card is built.
    /// </summary>
    public static bool Dark { get; set; }

    /// <summary>
    /// Copies the element's resolved theme into the shared flag once. Nothing here listens for
    /// later theme changes, so callers must call it again and rebuild.
    /// </summary>
    public static void UseTheme(FrameworkElement element) => Dark = element.ActualTheme == ElementTheme.Dark;

    /// <summary>The same color at a different opacity.</summary>
    public static Color WithAlpha(Color c, double a) => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);
    /// <summary>
    /// Every call allocates a new brush, so brushes handed out are never shared between elements.
    /// </summary>
    public static SolidColorBrush Solid(Color c) => new(c);
    /// <summary>
    /// The alpha is clamped to 0..1 and scaled to a byte. For example, a = 0.5 gives
    /// Math.Round(127.5) = 128, and a = 1.4 is clamped to 255.
    /// </summary>
    public static SolidColorBrush Solid(Color c, double a) => new(WithAlpha(c, a));

    /// <summary>
    /// The flat scrim every surface uses: black in light mode, white in dark mode.
    /// </summary>
    public static Color PrimaryColor(double a) => WithAlpha(Dark ? Colors.White : Colors.Black, a);
    /// <summary>
    /// This scrim inverts with the theme. For example, Primary(0.055) is black at alpha 14 in light
    /// mode and white at alpha 14 in dark mode.
    /// </summary>
    public static SolidColorBrush Primary(double a) => new(PrimaryColor(a));
    public static SolidColorBrush White(double a) => new(WithAlpha(Colors.White, a));

    /// <summary>The brand blue, constant across themes.</summary>
    public static readonly Color AccentColor = Color.FromArgb(255, 29, 109, 232);
    /// <summary>
    /// These named blues are fixed values that do not depend on Dark, unlike the computed colors
    /// further down.
    /// </summary>
    public static readonly Color Night = Color.FromArgb(255, 6, 15, 71);
    public static readonly Color DeepBlue = Color.FromArgb(255, 24, 48, 184);
    public static readonly Color Blue = Color.FromArgb(255, 1, 126, 252);
    public static readonly Color Sky = Color.FromArgb(255, 22, 187, 243);
    public static readonly Color Cyan = Color.FromArgb(255, 75, 224, 224);
    /// <summary>
    /// A property getter that still builds a new brush on every read.
    /// </summary>
    public static SolidColorBrush Accent => new(AccentColor);
    public static SolidColorBrush AccentA(double a) => new(WithAlpha(AccentColor, a));

    /// <summary>
    /// Each semantic color is recomputed on every read, so its value follows Dark at the moment of
    /// the call.
    /// </summary>
    public static Color GreenColor => Dark ? Color.FromArgb(255, 50, 215, 75)
                                           : Color.FromArgb(255, 40, 205, 65);
    public static Color OrangeColor => Dark ? Color.FromArgb(255, 255, 159, 10)
                                            : Color.FromArgb(255, 255, 149, 0);
    public static Color RedColor => Dark ? Color.FromArgb(255, 255, 69, 58)
                                         : Color.FromArgb(255, 255, 59, 48);
    public static Color PurpleColor => Dark ? Color.FromArgb(255, 191, 90, 242)
                                            : Color.FromArgb(255, 175, 82, 222);
    public static Color TealColor => Dark ? Color.FromArgb(255, 64, 200, 224)
                                          : Color.FromArgb(255, 48, 176, 199);
    /// <summary>
    /// Unlike the other semantic colors this one is translucent, at alpha 197 on white in dark mode
    /// and alpha 158 on black in light mode.
    /// </summary>
    public static Color SecondaryColor => Dark ? Color.FromArgb(197, 255, 255, 255)
                                               : Color.FromArgb(158, 0, 0, 0);

    /// <summary>
    /// These brushes come from the application's resource dictionary at call time, so they follow
    /// the app's theme resources rather than the Dark flag.
    /// </summary>
    public static Brush Secondary => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
    public static Brush Tertiary => (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"];
    public static Brush PrimaryText => (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];

    /// <summary>The opaque window surface color.</summary>
    public static Color WindowColor => Dark ? Color.FromArgb(255, 32, 32, 32)
                                            : Color.FromArgb(255, 243, 243, 243);

    /// <summary>
    /// Checking shares the accent tint with Syncing. Any kind not listed here, including Attention,
    /// falls through to red.
    /// </summary>
    public static Color TintColor(SyncStatus s) => s.Phase.Kind switch
    {
        SyncPhaseKind.UpToDate => GreenColor,
        SyncPhaseKind.Syncing or SyncPhaseKind.Checking => AccentColor,
        SyncPhaseKind.Paused => SecondaryColor,
        SyncPhaseKind.Waiting => OrangeColor,
        _ => RedColor,
    };

    /// <summary>
    /// Attention has its own glyph, while any other unlisted kind uses the final fallback glyph.
    /// </summary>
    public static string Symbol(SyncStatus s) => s.Phase.Kind switch
    {
        SyncPhaseKind.UpToDate => "\uEC61",
        SyncPhaseKind.Syncing or SyncPhaseKind.Checking => "\uE895",
        SyncPhaseKind.Paused => "\uE769",
        SyncPhaseKind.Waiting => "\uE823",
        SyncPhaseKind.Attention => "\uE7BA",
        _ => "\uEA39",
    };

    /// <summary>How full the ring is — full when there is nothing to count but sources
    /// exist, empty when there are none.</summary>
    public static double RingFraction(SyncOverall o, bool hasSources) =>
        o.Total <= 0 ? (hasSources ? 1 : 0) : (double)o.Done / o.Total;

    /// <summary>The one sentence both surfaces share.</summary>
    public static string Headline(SyncCenter sync, SyncOverall o)
    {
        // The checks run in priority order and the first match wins. No sources beats paused,
        // paused beats pending uploads, and so on down to the all-synced sentence.
        if (sync.Sources.Count == 0) return Loc.T("Elige qué quieres guardar de este PC");
        if (sync.Paused) return Loc.T("Sincronización en pausa");
        // A waiting reason replaces the progress text only while items are still pending. Once
        // nothing is pending it is ignored.
        if (o.Pending > 0 && sync.WaitingReason is { } reason) return reason;
        // The counter names the item in progress, not the number finished. With Done = 3 and Total
        // = 10 it reads "4 de 10". Math.Min keeps it at "10 de 10" when Done already equals Total.
        if (o.Pending > 0)
            return o.Bytes > 0
                ? Loc.F("Subiendo %lld de %lld · %@", Math.Min(o.Done + 1, o.Total), o.Total, Format.Bytes(o.Bytes))
                : Loc.F("Subiendo %lld de %lld", Math.Min(o.Done + 1, o.Total), o.Total);
        // This is reached only with nothing pending, so an active state here means comparison
        // rather than upload.
        if (o.Active) return Loc.T("Comparando con tu nube…");
        // Attention ranks below activity, so the attention sentence only appears once nothing is
        // pending or active.
        if (o.NeedsAttention) return Loc.T("Algo necesita tu atención");
        return Loc.T("Todo lo de este PC está en tu nube");
    }

    /// <summary>The dim second line: what's in the cloud and when it last ran.</summary>
    public static string? Detail(SyncOverall o)
    {
        // Each part is optional. The result is null rather than an empty string when neither part
        // applies, so callers can hide the line.
        var parts = new List<string>();
        // A zero count is left out instead of being shown as an empty cloud.
        if (o.InCloud > 0) parts.Add(Loc.F("%@ elementos en tu nube", SyncFormat.Count(o.InCloud)));
        // Ago may yield null, for example when there has been no sync yet, and then the time part
        // is skipped.
        if (SyncFormat.Ago(o.LastSync) is { } ago) parts.Add(Loc.F("Última comprobación %@", ago));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// The standard "t" short-time pattern is applied in the app's localization culture after
    /// converting to local time.
    /// </summary>
    public static string ShortTime(DateTimeOffset d) => d.ToLocalTime().ToString("t", Loc.Culture);

    // ---- element builders ---------------------------------------------------------------

    /// <summary>A text block that wraps only when more than one line is allowed.</summary>
    public static TextBlock Text(string text, double size = 14, FontWeight? weight = null,
        Brush? brush = null, int maxLines = 1, TextTrimming trimming = TextTrimming.CharacterEllipsis)
    {
        // A single line never wraps and is trimmed with the chosen trimming instead. Any other
        // maxLines value turns wrapping on, capped at that many lines.
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            MaxLines = maxLines,
            TextTrimming = trimming,
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
        };
        // When no brush is given, Foreground is left unset so the text inherits it from its
        // parent.
        if (brush is not null) block.Foreground = brush;
        return block;
    }

    /// <summary>Middle-truncating text.</summary>
    public static MiddleText Middle(string text, double size = 14, FontWeight? weight = null,
        Brush? brush = null, bool head = false)
        => new(text, size, weight ?? FontWeights.Normal, brush, head);

    /// <summary>
    /// As with Text, a null brush leaves the foreground inherited.
    /// </summary>
    public static FontIcon Icon(string glyph, double size, Brush? brush = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = size };
        if (brush is not null) icon.Foreground = brush;
        return icon;
    }

    /// <summary>
    /// The resource key is the font name plus the given suffix, so "Bold" looks up "PoppinsBold".
    /// </summary>
    public static FontFamily Poppins(string weight) => (FontFamily)Application.Current.Resources["Poppins" + weight];

    /// <summary>The card every list page shares: one surface and one border.</summary>
    public static Border Card(UIElement child, double radius = 16, double padding = 16) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(radius),
        Background = Primary(0.055),
        BorderBrush = Primary(0.07),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// The indent shifts only the left edge, so a divider can start under the text instead of under
    /// an icon.
    /// </summary>
    public static Border Divider(double indent = 0, Brush? brush = null) => new()
    {
        Height = 1,
        Margin = new Thickness(indent, 0, 0, 0),
        Background = brush ?? (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
    };

    /// <summary>
    /// The icon uses the primary text brush and the label is centered vertically against it.
    /// </summary>
    public static StackPanel SectionTitle(string title, string glyph)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Icon(glyph, 16, PrimaryText) } };
        var label = Text(title, 17, FontWeights.SemiBold);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        return row;
    }

    /// <summary>A settings row: title plus a dim caption, with the switch flush right —
    /// the one settings shape every page shares.</summary>
    public static Grid SwitchRow(string title, string caption, bool isOn, Action<bool> changed, out ToggleSwitch toggle)
    {
        // The star column lets the text take all remaining width, while the auto column keeps the
        // switch at its own size on the right.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(Text(title, 14, maxLines: 2));
        copy.Children.Add(Text(caption, 12, brush: Secondary, maxLines: 3));
        grid.Children.Add(copy);
        // The switch is copied into a local variable because C# lambdas cannot capture an out
        // parameter, and the handler below needs it.
        var toggled = toggle = NewSwitch(isOn);
        // The callback receives the switch's state after the toggle, not the initial isOn value.
        toggled.Toggled += (_, _) => changed(toggled.IsOn);
        Grid.SetColumn(toggled, 1);
        grid.Children.Add(toggled);
        return grid;
    }

    /// <summary>
    /// The On and Off labels are emptied and MinWidth is set to 0 so the fixed 44-pixel width holds
    /// and only the track shows.
    /// </summary>
    public static ToggleSwitch NewSwitch(bool isOn) => new()
    {
        IsOn = isOn, OnContent = "", OffContent = "",
        MinWidth = 0, Width = 44,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Grid Note(string glyph, string text)
    {
        // The auto column fits the glyph and the star column gives the text the rest, wrapping to
        // at most four lines.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Top-aligned and nudged down to line up with the first line of the text beside it.
        var icon = Icon(glyph, 13, Secondary);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);
        var message = Text(text, 13, brush: Secondary, maxLines: 4);
        Grid.SetColumn(message, 1);
        grid.Children.Add(message);
        return grid;
    }

    /// <summary>A glyph toolbar button — transparent until hover.</summary>
    public static Button ToolbarButton(string glyph, string label, string? tooltip, Action action)
    {
        // Transparent background and border make the button look flat until the framework's hover
        // state paints it.
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 15 },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = new SolidColorBrush(Colors.Transparent),
            Padding = new Thickness(8, 6, 8, 6),
            MinWidth = 34,
            Height = 30,
            CornerRadius = new CornerRadius(6),
        };
        // The label becomes the accessible name, because the content is only a glyph.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        // Without a tooltip, the label is used as the hover text.
        ToolTipService.SetToolTip(button, tooltip ?? label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The flat page header: a semibold title, flat toolbar beside it.</summary>
    public static Grid PageHeader(TextBlock title, out StackPanel tools)
    {
        // The header restyles the title block the caller passed in, changing its size, weight and
        // alignment, rather than copying it.
        var header = new Grid { Height = 52, Padding = new Thickness(20, 0, 14, 0), ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.FontSize = 15;
        title.FontWeight = FontWeights.SemiBold;
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        // The toolbar panel starts empty and is returned through out so the caller can add buttons
        // after the header is built.
        tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tools, 1);
        header.Children.Add(tools);
        return header;
    }
}
