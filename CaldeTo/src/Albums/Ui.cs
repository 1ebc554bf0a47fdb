/*
 * Builds the Albums views' shared look in code: font and size constants, factory helpers that
 * create text blocks, icons, menu items and toolbar buttons, and helpers for fades and
 * pointer-driven scaling. Brushes are looked up through AlbumsPalette on each access. The three
 * button styles are built once, on first read, and then reused. ShadowBox draws a composition drop
 * shadow, masked by a rounded rectangle, beneath its content and resizes it on load and on size
 * changes. The grid types compute column counts and widths, and the panels place children row by
 * row, each row as tall as its tallest child.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using WF = Windows.Foundation;
using CaldeTo.Views.Common;

namespace CaldeTo.Views.Albums;

// Shared styling constants mirroring the mac app: SF Pro Rounded / SF Symbols
// become Segoe UI Variable Display / Segoe Fluent Icons here.
internal static class Ui
{
    /// <summary>
    /// Created once and shared by every caller; Icons is the family that Glyph and MenuItem assign
    /// so glyph code points render as icons.
    /// </summary>
    public static readonly FontFamily Rounded = new("Segoe UI Variable Display");
    public static readonly FontFamily Icons = new("Segoe Fluent Icons");

    /// <summary>
    /// Point sizes passed as the size argument of Text and Glyph; some share a value (Caption12 and
    /// Footnote are both 12, Body and Headline both 14) and differ only in name.
    /// </summary>
    public const double Caption = 11;     // caption2
    public const double Caption12 = 12;
    public const double Footnote = 12;   // footnote
    public const double Callout = 13;    // callout
    public const double Body = 14;       // body
    public const double Headline = 14;   // 600 weight when used
    public const double Title3 = 17;
    public const double Title2 = 20;

    /// <summary>
    /// Backing fields for the lazily built styles; each stays null until its property is first read
    /// and then holds the single instance handed to every later caller.
    /// </summary>
    private static Style? _plainButton;
    private static Style? _toolbarButton;
    private static Style? _linkButton;

    /// <summary>
    /// Builds a trimmed TextBlock: maxLines 0 wraps with no line cap, 1 keeps a single unwrapped
    /// line cut with an ellipsis, and any larger value wraps up to that many lines.
    /// </summary>
    public static TextBlock Text(string text, double size, Windows.UI.Text.FontWeight? weight = null,
        Brush? foreground = null, int maxLines = 0)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = maxLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap,
        };
        if (maxLines > 0) { t.MaxLines = maxLines; }
        // A null foreground keeps the inherited or themed brush rather than forcing one.
        if (foreground is not null) { t.Foreground = foreground; }
        return t;
    }

    /// <summary>
    /// Each read calls AlbumsPalette.Resource again instead of caching, so callers get whatever
    /// brush the lookup returns at that moment.
    /// </summary>
    public static Brush Primary => AlbumsPalette.Resource("TextFillColorPrimaryBrush");
    public static Brush Secondary => AlbumsPalette.Resource("TextFillColorSecondaryBrush");
    public static Brush Tertiary => AlbumsPalette.Resource("TextFillColorTertiaryBrush");
    // Mac .tint → Windows system accent.
    public static Brush AccentBrush => AlbumsPalette.Resource("AlsalixAccentBrush");
    // Card fill and border — matches the Windows app (mica show-through / neutral
    // stroke), NOT the mac's cream #FBF8F0 (that is only the mac login-panel tint).
    public static Brush CardBrush => AlbumsPalette.Resource("AlsalixCardBrush");
    public static Brush CardStrokeBrush => AlbumsPalette.Resource("AlsalixCardStrokeBrush");

    /// <summary>
    /// Weight is applied only when given, so icons otherwise keep the FontIcon default weight.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush? foreground = null,
        Windows.UI.Text.FontWeight? weight = null)
    {
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            FontFamily = Icons,
        };
        if (foreground is not null) { icon.Foreground = foreground; }
        if (weight.HasValue) { icon.FontWeight = weight.Value; }
        return icon;
    }

    /// <summary>
    /// Wraps a flyout item whose Click runs onClick; a glyph adds a FontIcon in the Icons family,
    /// and destructive items take the critical-fill brush for their text.
    /// </summary>
    public static MenuFlyoutItem MenuItem(string text, string? glyph = null, Action onClick = null!,
        bool destructive = false)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph is not null) { item.Icon = new FontIcon { Glyph = glyph, FontFamily = Icons }; }
        if (destructive) { item.Foreground = AlbumsPalette.Resource("SystemFillColorCriticalBrush"); }
        item.Click += (_, _) => onClick();
        return item;
    }

    // Flat button has two brush sources: hack.plainButton (default template →
    // SubtleFill / CardBackground) vs hack.dropdown.summary (own ControlTemplate
    // → TransparentFill fills, TextFillColorSecondary text brush). Implicit
    // styles based on those resources reproduce the brush lookups.
    public static Style PlainButton => _plainButton ??= (Style)XamlReader.Load(
        """
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
            <Setter Property="Padding" Value="0" />
            <Setter Property="Background" Value="Transparent" />
            <Setter Property="BorderThickness" Value="0" />
            <Setter Property="HorizontalAlignment" Value="Left" />
            <Setter Property="VerticalAlignment" Value="Top" />
            <Setter Property="HorizontalContentAlignment" Value="Stretch" />
            <Setter Property="VerticalContentAlignment" Value="Stretch" />
            <Setter Property="UseSystemFocusVisuals" Value="True" />
            <Setter Property="FocusVisualMargin" Value="-3" />
            <Setter Property="Template">
                <Setter.Value>
                    <ControlTemplate TargetType="Button">
                        <ContentPresenter Background="{TemplateBinding Background}" Content="{TemplateBinding Content}"
                                          ContentTemplate="{TemplateBinding ContentTemplate}" Padding="{TemplateBinding Padding}"
                                          HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}"
                                          VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}" />
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        """);

    /// <summary>
    /// Built on DefaultButtonStyle when that resource exists, with overrides that remove idle fill,
    /// border and padding; a 16px glyph sits in a button 30 high, at least 34 wide, with 5-unit
    /// corners.
    /// </summary>
    public static Style ToolbarButton => _toolbarButton ??= MakeStyle(
        typeof(Button), "DefaultButtonStyle",
        (Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)),
        (Control.BorderThicknessProperty, new Thickness(0)),
        (Control.PaddingProperty, new Thickness(0)),
        (FrameworkElement.MinWidthProperty, 34d),
        (FrameworkElement.HeightProperty, 30d),
        (Control.CornerRadiusProperty, Corners.Of(5)));

    // summary sliver (HyperlinkButton) — transparent fill, secondary text.
    public static Style LinkButton => _linkButton ??= MakeStyle(
        typeof(HyperlinkButton), "DefaultHyperlinkButtonStyle",
        (Control.PaddingProperty, new Thickness(2, 0, 2, 0)),
        (FrameworkElement.MinHeightProperty, 0d),
        (Control.ForegroundProperty, AlbumsPalette.Resource("AlsalixAccentBrush")));

    /// <summary>
    /// Creates a Style for target, inherits from the application resource named basedOn if it
    /// resolves to a Style, then adds one Setter per tuple in argument order. Application.Current
    /// must be set, so these styles can only be built while the app is running; a missing or
    /// non-Style resource just leaves BasedOn unset.
    /// </summary>
    private static Style MakeStyle(Type target, string basedOn,
        params (DependencyProperty Prop, object Value)[] setters)
    {
        var style = new Style(target);
        if (Application.Current!.Resources.TryGetValue(basedOn, out var res) && res is Style based)
        {
            style.BasedOn = based;
        }
        foreach (var (prop, value) in setters) { style.Setters.Add(new Setter(prop, value)); }
        return style;
    }

    // Mac .buttonStyle(.plain) + frame(28,28) + hover: flat icon button — no idle
    // chrome (SubtleFill/TransparentFill), hover/press fill, no themed focus ring.
    public static Button ToolbarIconButton(string glyph, string? tooltip, Action action) =>
        ToolbarIconButton(Glyph(glyph, 16), tooltip, action);

    /// <summary>
    /// Applies the shared ToolbarButton style; the tooltip doubles as the UI Automation name so
    /// screen readers announce the same label, and Click runs action.
    /// </summary>
    public static Button ToolbarIconButton(UIElement content, string? tooltip, Action action)
    {
        var btn = new Button { Style = ToolbarButton, Content = content };
        ToolTipService.SetToolTip(btn, tooltip);
        AutomationProperties.SetName(btn, tooltip);
        btn.Click += (_, _) => action();
        return btn;
    }

    // SwiftUI Menu with .fixedSize(): a 16px glyph label with a flat "▾".
    public static DropDownButton ToolbarMenuButton(string glyph, string? tooltip, MenuFlyout menu)
    {
        // Chrome is set on the instance rather than through a Style, giving a transparent button
        // 30 high with 8 units of horizontal padding and 5-unit corners, matching the toolbar icon
        // buttons.
        var b = new DropDownButton { Content = Glyph(glyph, 16), Flyout = menu };
        b.Background = new SolidColorBrush(Colors.Transparent);
        b.BorderThickness = new Thickness(0);
        b.Padding = new Thickness(8, 0, 8, 0);
        b.Height = 30;
        b.CornerRadius = Corners.Of(5);
        // SwiftUI Menu surfaces its label as the button's accessible name; the
        // rebuild's DropDownButton exposes no UIA name without one.
        ToolTipService.SetToolTip(b, tooltip);
        AutomationProperties.SetName(b, tooltip);
        return b;
    }

    /// <summary>
    /// Opens menu as the button's flyout; style defaults to ToolbarButton, and a null tooltip skips
    /// both the tooltip and the automation name.
    /// </summary>
    public static Button IconMenuButton(UIElement content, string? tooltip, MenuFlyout menu,
        Style? style = null)
    {
        var b = new Button { Style = style ?? ToolbarButton, Content = content, Flyout = menu };
        if (tooltip is not null)
        {
            ToolTipService.SetToolTip(b, tooltip);
            AutomationProperties.SetName(b, tooltip);
        }
        return b;
    }

    // Platform animation preference (swift uses withAnimation unconditionally;
    // honouring the OS toggle is the documented UiSettings equivalent).
    public static bool AnimationsEnabled
    {
        get
        {
            // Creates a new UISettings on every read; if that throws, animations are treated as
            // enabled.
            try
            {
                return new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
            }
            catch
            {
                return true;
            }
        }
    }

    // Extension see https://github.com/microsoft/microsoft-ui-xaml/issues/10663.
    public static void FadeTo(UIElement e, double opacity, double seconds = 0.18)
    {
        // The transition is created once per element and its duration is overwritten on each call,
        // so a later call with a different seconds value changes the timing of that fade. Setting
        // Opacity after the transition is in place makes the change animate instead of jumping.
        e.OpacityTransition ??= new ScalarTransition { Duration = TimeSpan.FromSeconds(seconds) };
        e.OpacityTransition.Duration = TimeSpan.FromSeconds(seconds);
        e.Opacity = opacity;
    }

    /// <summary>
    /// Forwards to AlbumsPalette.WithAlpha so callers such as ShadowBox can build a color with
    /// opacity o through Ui.
    /// </summary>
    public static Windows.UI.Color WithOpacity(Windows.UI.Color c, double o) =>
        AlbumsPalette.WithAlpha(c, o);
}

/// <summary>
/// Adds hover and press scaling to an element through its implicit ScaleTransition.
/// </summary>
internal static class CardEffects
{
    // .hoverScale + .pressedScale: hover 1.02 and press 0.97 as ONE target (the
    // mac view applies .scaleEffect(isPressed ? 0.97 : 1.02)), with quick Core
    // Animation timing — a spring read as a "swipe".
    public static void Attach(FrameworkElement element, double hoverScale = 1.02)
    {
        // Per-element state captured by the closures below; press takes precedence over hover when
        // the target scale is picked.
        bool pressed = false, hovering = false;

        // Scaling happens around CenterPoint, so it is kept at the middle of the current size;
        // otherwise the element would grow from its top-left corner.
        void Center() => element.CenterPoint = new System.Numerics.Vector3(
            (float)element.ActualWidth / 2, (float)element.ActualHeight / 2, 0);
        void Tween()
        {
            Center();
            // Pressed gives 0.97 whether or not the pointer hovers, hovering alone gives
            // hoverScale (1.02 by default), and neither gives 1.0; a press animates over 0.12 s
            // and every other change over 0.18 s.
            float scale = (float)(pressed ? 0.97 : hovering ? hoverScale : 1.0);
            element.ScaleTransition.Duration = TimeSpan.FromSeconds(pressed ? 0.12 : 0.18);
            element.Scale = new System.Numerics.Vector3(scale, scale, 1);
        }

        element.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.18) };
        // Recentres on resize so the next scale change uses the new midpoint.
        element.SizeChanged += (_, _) => Center();
        element.PointerEntered += (_, _) => { hovering = true; Tween(); };
        // Leaving the element clears both flags, so a press dragged off the element also returns
        // it to scale 1.
        element.PointerExited += (_, _) => { hovering = false; pressed = false; Tween(); };
        // lazygrid restores scale 1 on cancel/lost too.
        element.PointerCanceled += (_, _) => { pressed = false; Tween(); };
        element.PointerCaptureLost += (_, _) => { pressed = false; Tween(); };
        // Registered with handledEventsToo set to true so presses still arrive when child controls
        // mark the event handled; only a left-button press counts.
        element.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (e.GetCurrentPoint(element).Properties.IsLeftButtonPressed) { pressed = true; Tween(); }
        }), true);
        // Release also listens to handled events and clears the press flag for any button;
        // hovering is unchanged, so the element returns to the hover scale while the pointer stays
        // over it.
        element.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) =>
        {
            pressed = false; Tween();
        }), true);
    }
}

// .appThumbnailShadow / album .shadow composition (light themes): an offscreen
// surface of the shape masks one DropShadow, clipped to the mask so the shadow
// hugs the shape instead of the bounding box.
internal sealed class ShadowBox : Grid
{
    /// <summary>
    /// Shadow settings are fixed at construction; _blur is twice the radius argument, so the
    /// default radius 8 gives a 16-unit blur.
    /// </summary>
    private readonly double _corner, _opacity, _blur, _offsetY;
    /// <summary>
    /// Hosts the composition shadow; hit testing is off so it never takes pointer input meant for
    /// the content.
    /// </summary>
    private readonly Canvas _host = new() { IsHitTestVisible = false };
    /// <summary>
    /// Composition objects are created together on the first Update with a non-empty size and
    /// resized on every later Update.
    /// </summary>
    private SpriteVisual? _sprite;
    private CompositionRoundedRectangleGeometry? _geometry;
    private ShapeVisual? _shape;
    private CompositionVisualSurface? _surface;

    public ShadowBox(UIElement content, double cornerRadius, double opacity = 0.25, double radius = 8,
        double offsetY = 0)
    {
        _corner = cornerRadius;
        _opacity = opacity;
        _blur = radius * 2;
        _offsetY = offsetY;
        // Host first, content second: the Grid draws children in order, so the shadow renders
        // behind the content.
        Children.Add(_host);
        Children.Add(content);
        SizeChanged += (_, _) => Update();
        Loaded += (_, _) => Update();
    }

    /// <summary>
    /// On first use it builds a black rounded rectangle in a ShapeVisual, renders it into a visual
    /// surface, and uses that surface through a surface brush as the DropShadow mask on an empty
    /// SpriteVisual attached to the host. Each call then syncs the geometry, shape, surface and
    /// sprite to the current size.
    /// </summary>
    private void Update()
    {
        var size = new System.Numerics.Vector2((float)ActualWidth, (float)ActualHeight);
        // Zero-size passes, such as Loaded firing before layout has run, return early and leave
        // creation for the next call.
        if (size.X <= 0 || size.Y <= 0) { return; }
        if (_sprite is null)
        {
            var compositor = ElementCompositionPreview.GetElementVisual(_host).Compositor;
            _geometry = compositor.CreateRoundedRectangleGeometry();
            _geometry.CornerRadius = new System.Numerics.Vector2((float)_corner);
            var fill = compositor.CreateSpriteShape(_geometry);
            fill.FillBrush = compositor.CreateColorBrush(Colors.Black);
            _shape = compositor.CreateShapeVisual();
            _shape.Shapes.Add(fill);
            _surface = compositor.CreateVisualSurface();
            _surface.SourceVisual = _shape;
            var shadow = compositor.CreateDropShadow();
            shadow.Mask = compositor.CreateSurfaceBrush(_surface);
            shadow.BlurRadius = (float)_blur;
            shadow.Offset = new System.Numerics.Vector3(0, (float)_offsetY, 0);
            // Shadow alpha is 1.6 times the requested opacity, capped at 1; the default 0.25 gives
            // 0.4, and 0.625 or more gives fully opaque black.
            shadow.Color = Ui.WithOpacity(Colors.Black, Math.Min(1, _opacity * 1.6));
            _sprite = compositor.CreateSpriteVisual();
            _sprite.Shadow = shadow;
            ElementCompositionPreview.SetElementChildVisual(_host, _sprite);
        }
        // The four sizes are kept equal; the surface SourceSize decides how much of the shape is
        // captured into the mask.
        _geometry!.Size = size;
        _shape!.Size = size;
        _surface!.SourceSize = size;
        _sprite.Size = size;
    }
}

// FixedColumnsGrid: children at a fixed width; Columns/ItemWidth/spacing are
// set BEFORE the grid is measured.
internal sealed class FixedColumnsPanel : Panel
{
    /// <summary>
    /// Columns is used as a divisor in both layout passes, so it must be at least 1.
    /// </summary>
    public int Columns { get; set; } = 1;
    public double ItemWidth { get; set; } = 100;
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }

    /// <summary>
    /// Measures each child at ItemWidth with unbounded height and sums the row heights. With
    /// Columns 3, RowSpacing 10 and five children 50 tall, the full row adds 60 and the partial row
    /// adds 50, so the total is 110.
    /// </summary>
    protected override WF.Size MeasureOverride(WF.Size available)
    {
        double height = 0, rowHeight = 0;
        int i = 0;
        foreach (var child in Children)
        {
            child.Measure(new WF.Size(ItemWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++i % Columns == 0) { height += rowHeight + RowSpacing; rowHeight = 0; }
        }
        // A trailing partial row adds its height without spacing; if the last row was full, the
        // spacing added after it is removed again, and no children yield zero height.
        if (i % Columns != 0) { height += rowHeight; }
        else if (i > 0) { height -= RowSpacing; }
        // Width is the full grid span, clamped to the available width when that is finite; 3
        // columns of 100 with spacing 8 give 316.
        double width = Columns * ItemWidth + (Columns - 1) * ColumnSpacing;
        return new WF.Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width),
            Math.Max(0, height));
    }

    /// <summary>
    /// Places children left to right, wrapping every Columns items; each gets its measured height
    /// and at most ItemWidth, at x = col times (ItemWidth plus ColumnSpacing).
    /// </summary>
    protected override WF.Size ArrangeOverride(WF.Size final)
    {
        double y = 0, rowHeight = 0;
        int i = 0;
        foreach (var child in Children)
        {
            int col = i % Columns;
            // A new row starts below the previous row's tallest child, as in the measure pass, so
            // positions agree with the measured height.
            if (col == 0 && i > 0) { y += rowHeight + RowSpacing; rowHeight = 0; }
            double h = child.DesiredSize.Height;
            child.Arrange(new WF.Rect(col * (ItemWidth + ColumnSpacing), y,
                Math.Min(ItemWidth, child.DesiredSize.Width), h));
            rowHeight = Math.Max(rowHeight, h);
            i++;
        }
        return final;
    }
}

// AdaptiveGridPanel: columns = max(1, floor((width+spacing)/(minItem+spacing)));
// colWidth = clamp((width - spacing*(cols-1)) / cols, 1, max).
internal sealed class AdaptiveGridPanel : Panel
{
    /// <summary>
    /// MinItem plus ColumnSpacing is a divisor in column counting, so their sum must be positive;
    /// MaxItem caps column width, and any slack becomes side margin unless LeadingAligned is set.
    /// </summary>
    public double MinItem { get; set; } = 100;
    public double MaxItem { get; set; } = double.PositiveInfinity;
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
    public bool StretchItems { get; set; } = true;
    public bool LeadingAligned { get; set; }

    /// <summary>
    /// Width 430, ColumnSpacing 10 and MinItem 100 give floor(440/110) = 4 columns; a width too
    /// small for one column still yields 1.
    /// </summary>
    public int ColumnsFor(double width) =>
        Math.Max(1, (int)Math.Floor((width + ColumnSpacing) / (MinItem + ColumnSpacing)));

    private (int Cols, double ColWidth) Layout(double width)
    {
        int cols = ColumnsFor(width);
        // The remaining width is split evenly: continuing the example, (430 - 30) / 4 = 100 per
        // column, then capped by MaxItem and kept at no less than 1.
        double colWidth = Math.Min(MaxItem, (width - ColumnSpacing * (cols - 1)) / cols);
        return (cols, Math.Max(colWidth, 1));
    }

    protected override WF.Size MeasureOverride(WF.Size available)
    {
        // With unbounded width the panel assumes room for four minimum items so the column math
        // stays finite.
        double width = double.IsInfinity(available.Width) ? MinItem * 4 : available.Width;
        var (cols, colW) = Layout(width);
        double height = 0, rowHeight = 0;
        int i = 0;
        foreach (var child in Children)
        {
            child.Measure(new WF.Size(colW, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++i % cols == 0) { height += rowHeight + RowSpacing; rowHeight = 0; }
        }
        if (i % cols != 0) { height += rowHeight; } else if (i > 0) { height -= RowSpacing; }
        // Reports the whole width it used, so the panel claims all of a finite available width.
        return new WF.Size(width, Math.Max(0, height));
    }

    protected override WF.Size ArrangeOverride(WF.Size final)
    {
        // Columns are recomputed from the final width, which can differ from the measure width,
        // while children keep the heights measured at the earlier column width.
        var (cols, colW) = Layout(final.Width);
        double totalW = cols * colW + (cols - 1) * ColumnSpacing;
        // Centres the block of columns when MaxItem leaves slack: width 500 with MaxItem 100 and
        // spacing 10 gives 4 columns spanning 430, so x0 is 35.
        double x0 = LeadingAligned ? 0 : Math.Max(0, (final.Width - totalW) / 2);
        double y = 0, rowHeight = 0;
        int i = 0;
        foreach (var child in Children)
        {
            int col = i % cols;
            if (col == 0 && i > 0) { y += rowHeight + RowSpacing; rowHeight = 0; }
            double h = child.DesiredSize.Height;
            // StretchItems: items fill the whole cell (cell == item for grid albums,
            // per the mac comment). Non-stretch Pinterest cells centre the item
            // within the column, matching the mac's aspectRatio(.fit) frames.
            double cellW = StretchItems ? colW : Math.Min(colW, child.DesiredSize.Width);
            double x = x0 + col * (colW + ColumnSpacing) + (StretchItems ? 0 : (colW - cellW) / 2);
            child.Arrange(new WF.Rect(x, y, cellW, h));
            rowHeight = Math.Max(rowHeight, h);
            i++;
        }
        return final;
    }
}

/// <summary>
/// Standalone column math for grids that lay out their own items.
/// </summary>
internal static class AlbumGrid
{
    // Shared by the masonry/filtered album grids: columns from floor(width/(min+spacing)),
    // column width lower-bounded at 60.
    public static (int Cols, double ColWidth) Layout(double width, double minItem,
        double spacing)
    {
        // Width 700, minItem 160 and spacing 12 give floor(712/172) = 4 columns, each floor((700 -
        // 36) / 4) = 166 wide.
        int cols = Math.Max(1, (int)Math.Floor((width + spacing) / (minItem + spacing)));
        double colWidth = Math.Floor((width - spacing * (cols - 1)) / cols);
        // Unlike AdaptiveGridPanel there is no upper cap and the width is whole units, but never
        // below 60, so on narrow widths the columns can be wider than the given width.
        return (cols, Math.Max(colWidth, 60));
    }
}
