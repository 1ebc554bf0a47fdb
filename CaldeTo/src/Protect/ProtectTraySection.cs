/*
 * Builds the Protect card for the tray pop-up: a header row with a state glyph, a one-line
 * headline and a scaled-down on/off switch, then a row with two option menus and a link. While
 * loaded, the card listens to the shared `ProtectShield` and redraws everything through `Update`,
 * which also reruns when the theme changes. User choices go straight to the shield (`ChooseAsync`,
 * `TurnOnAsync`) or to `ProtectActions`, and the resulting state flows back through
 * `PropertyChanged`. `ShieldAppearance` maps a shield state to tints and symbols. `ProtectPalette`
 * holds brushes that are recolored in place, so elements already using them follow a theme change.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Protect;

namespace CaldeTo.Views.Protect;

/// <summary>
/// Protect card at the top of the tray pop-up. It shows what Protect is doing and has the on/off
/// switch. What it covers and how strict it is open as flyouts.
/// </summary>
internal sealed class ProtectTraySection : StackPanel
{
    /// <summary>
    /// Shared instance, so this card reads and drives the same shield state as every other Protect
    /// surface.
    /// </summary>
    private readonly ProtectShield _shield = ProtectShield.Shared;
    /// <summary>
    /// Built with light colors. `Update` reapplies it for the real theme, and because `_headline`
    /// keeps this same `Secondary` brush object, it follows the recolor without being reassigned.
    /// </summary>
    private readonly ProtectPalette _palette = new();

    private readonly ProtectGlyph _glyph;
    private readonly TextBlock _headline;
    private readonly ToggleSwitch _toggle;
    private readonly DropDownButton _trafficMenu, _levelMenu;
    /// <summary>
    /// Filled by `BuildMenu` so `Update` can tick the item matching the shield's current value.
    /// </summary>
    private readonly List<RadioMenuFlyoutItem> _trafficItems = new();
    private readonly List<RadioMenuFlyoutItem> _levelItems = new();
    /// <summary>
    /// Non-null only while a pulse runs, which is during a transition with motion enabled. `Update`
    /// starts it at most once per transition and `Unloaded` stops and clears it.
    /// </summary>
    private Storyboard? _pulse;
    /// <summary>
    /// True while `Update` writes `_toggle.IsOn`, so `OnToggled` can ignore the `Toggled` event
    /// that this write raises.
    /// </summary>
    private bool _syncing;

    public ProtectTraySection()
    {
        Padding = new Thickness(14);
        Spacing = 8;

        var row = new Grid { ColumnSpacing = 10 };
        // Fixed glyph column, a star column that gives the text all leftover width, and an auto
        // column sized to the switch.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _glyph = new ProtectGlyph(ProtectSymbol.ShieldSlash, 22, new SolidColorBrush(ShieldAppearance.Gray(false)))
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(_glyph);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "Protect", FontSize = 14, FontWeight = FontWeights.SemiBold });
        _headline = new TextBlock { FontSize = 11, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = _palette.Secondary };
        text.Children.Add(_headline);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // Empty On/Off content and a zero `MinWidth` leave only the switch track, keeping the
        // column narrow.
        _toggle = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_toggle, "Protect");
        _toggle.Toggled += OnToggled;
        // The switch is shrunk through a Viewbox, which takes the scaled-down size as its layout space.
        var toggleBox = new Viewbox { Child = _toggle, Height = 24, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toggleBox, 2);
        row.Children.Add(toggleBox);
        Children.Add(row);

        // Both menus sit in the first two auto columns, and the star column pushes the link to the
        // right edge.
        var controls = new Grid { ColumnSpacing = 8 };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _trafficMenu = new DropDownButton { FontSize = 12, Padding = new Thickness(8, 3, 6, 4) };
        // Picking an item calls `ChooseAsync` with traffic only and discards the task. The card is
        // not updated here; the new state arrives through `PropertyChanged`.
        _trafficMenu.Flyout = BuildMenu(Loc.T("Qué protege"), ShieldTrafficExtensions.All,
            t => t.Title(), _trafficItems,
            t => _ = _shield.ChooseAsync(traffic: t));
        _levelMenu = new DropDownButton { FontSize = 12, Padding = new Thickness(8, 3, 6, 4) };
        _levelMenu.Flyout = BuildMenu(Loc.T("Nivel de protección"), ShieldLevelExtensions.All,
            l => l.Title(), _levelItems,
            l => _ = _shield.ChooseAsync(level: l));
        // `_trafficMenu` stays in column 0 by default.
        Grid.SetColumn(_levelMenu, 1);

        var more = new HyperlinkButton { Content = Loc.T("Abrir…"), FontSize = 12, Padding = new Thickness(4, 2, 4, 2) };
        more.Click += (_, _) => ProtectActions.OpenScreen();
        Grid.SetColumn(more, 3);

        controls.Children.Add(_trafficMenu);
        controls.Children.Add(_levelMenu);
        controls.Children.Add(more);
        Children.Add(controls);

        // Subscribing only while loaded keeps the shared shield from referencing a card that is
        // off screen. Calling `Update` on load picks up any changes missed while unloaded.
        Loaded += (_, _) => { _shield.PropertyChanged += OnShieldChanged; Update(); };
        Unloaded += (_, _) => { _shield.PropertyChanged -= OnShieldChanged; _pulse?.Stop(); _pulse = null; };
        ActualThemeChanged += (_, _) => Update();
    }

    /// <summary>
    /// Builds a disabled title item followed by one radio item per option. Each item keeps its
    /// option in `Tag` for `Update` to match, and clicking it passes that option to `choose`.
    /// </summary>
    private static MenuFlyout BuildMenu<T>(string title, T[] options, Func<T, string> name,
        List<RadioMenuFlyoutItem> items, Action<T> choose)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(new MenuFlyoutItem { Text = title, IsEnabled = false });
        // A fresh group name per menu keeps the traffic and level radio items from forming one
        // shared group.
        var groupKey = Guid.NewGuid().ToString("N");
        foreach (var option in options)
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = name(option), GroupName = groupKey,
                Tag = (object?)option,
            };
            item.Click += (_, _) => choose(option);
            items.Add(item);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void OnShieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        var shield = _shield;
        // Decides from this card's theme, then recolors the shared palette brushes before anything
        // else reads them.
        var dark = ShieldAppearance.IsDark(this);
        _palette.Apply(dark);

        _glyph.Symbol = ShieldAppearance.Glyph(shield);
        // A new brush each time, since the tint depends on both state and theme.
        _glyph.Brush = new SolidColorBrush(ShieldAppearance.Tint(shield, dark));

        _headline.Text = shield.Headline;

        // The shield itself breathes while on hold — the card's state should read at a glance.
        if (shield.IsTransitioning && _pulse is null && ProtectAnim.MotionEnabled)
        { _pulse = ProtectAnim.Pulse(_glyph); _pulse.Begin(); }
        else if (!shield.IsTransitioning && _pulse is not null) { _pulse.Stop(); _pulse = null; }

        // Without this guard, setting `IsOn` would raise `Toggled`, and `OnToggled` would send a
        // turn-on or turn-off request the user never made.
        _syncing = true;
        // A transitioning shield reads as on, so the switch does not flip back while the change is
        // pending.
        _toggle.IsOn = shield.IsOn || shield.IsTransitioning;
        _syncing = false;
        // Disabled while the shield is working, so a second request can't start before the first
        // one ends.
        _toggle.IsEnabled = Shield.IsConfigured && !shield.IsWorking;

        _trafficMenu.Content = shield.Traffic.Title();
        _trafficMenu.IsEnabled = !shield.IsWorking;
        // Only the item whose `Tag` equals the current traffic is checked; all others are cleared.
        foreach (var item in _trafficItems)
            item.IsChecked = item.Tag is ShieldTraffic t && t == shield.Traffic;

        // The level menu appears only for traffic modes where `Filters()` is true. `Collapsed`
        // removes it from layout, so the link column keeps its place.
        _levelMenu.Visibility = shield.Traffic.Filters() ? Visibility.Visible : Visibility.Collapsed;
        _levelMenu.Content = shield.Level.Title();
        _levelMenu.IsEnabled = !shield.IsWorking;
        foreach (var item in _levelItems)
            item.IsChecked = item.Tag is ShieldLevel l && l == shield.Level;
    }

    /// <summary>
    /// Async void because it is an event handler.
    /// </summary>
    private async void OnToggled(object sender, RoutedEventArgs e)
    {
        // Skips changes written by `Update` itself.
        if (_syncing) return;
        if (_toggle.IsOn) await _shield.TurnOnAsync();
        else await ProtectActions.TurnOffAsync(null);
        // Redraws after the request, so the switch returns to the shield's actual state even if no
        // property change arrived, for example when the request left the state unchanged.
        Update();
    }
}

/// <summary>Colors and symbols for a shield state.</summary>
internal static class ShieldAppearance
{
    // System tints, one per mode: blue = all traffic, teal = DNS only, green = only the cloud.
    public static readonly Windows.UI.Color Blue = Rgb(1, 126, 252);
    /// <summary>
    /// Each tint has a dark-theme and a light-theme variant; `Blue` is the same in both.
    /// </summary>
    public static Windows.UI.Color Orange(bool dark) => dark ? Rgb(255, 159, 10) : Rgb(255, 149, 0);
    public static Windows.UI.Color Red(bool dark) => dark ? Rgb(255, 69, 58) : Rgb(255, 59, 48);
    public static Windows.UI.Color Gray(bool dark) => dark ? Rgb(152, 152, 157) : Rgb(142, 142, 147);
    public static Windows.UI.Color Teal(bool dark) => dark ? Rgb(64, 200, 224) : Rgb(48, 176, 199);
    public static Windows.UI.Color Green(bool dark) => dark ? Rgb(50, 215, 75) : Rgb(40, 205, 65);

    /// <summary>Shield tile tint. Traffic is what tells shield kinds apart at a glance.</summary>
    public static Windows.UI.Color Tint(ShieldTraffic traffic, bool dark) => traffic switch
    {
        ShieldTraffic.DnsOnly => Teal(dark),
        ShieldTraffic.Nextcloud => Green(dark),
        _ => Blue,
    };

    /// <summary>Level tile tint inside the shield-picker.</summary>
    public static Windows.UI.Color Tint(ShieldLevel level, bool dark) => level switch
    {
        ShieldLevel.Basic => Blue,
        ShieldLevel.Moderate => Orange(dark),
        ShieldLevel.Strict => Red(dark),
        _ => Gray(dark),
    };

    /// <summary>Tint for a shield state: orange while switching, red when cut off, gray when off, the traffic tint while on.</summary>
    public static Windows.UI.Color Tint(ProtectShield shield, bool dark)
    {
        // Checks run in order. A transitioning shield is orange whatever `IsOn` says, an off
        // shield is red only when `CloudCutOff` is set, and an on shield takes its tint from
        // `DisplayTraffic`, not from `Traffic`.
        if (shield.IsTransitioning) return Orange(dark);
        if (!shield.IsOn) return shield.CloudCutOff ? Red(dark) : Gray(dark);
        return Tint(shield.DisplayTraffic, dark);
    }

    /// <summary>The shield-family symbol every Protect surface shows for a state.</summary>
    public static ProtectSymbol Glyph(ProtectShield shield)
    {
        // Same order as the state tint. When on, only `FullTraffic` gets the lock shield; every
        // other traffic mode gets the checkmark shield.
        if (shield.IsTransitioning) return ProtectSymbol.ShieldHalf;
        if (!shield.IsOn) return ProtectSymbol.ShieldSlash;
        return shield.DisplayTraffic == ShieldTraffic.FullTraffic ? ProtectSymbol.LockShieldFill : ProtectSymbol.CheckmarkShieldFill;
    }

    /// <summary>Symbol for the traffic choice.</summary>
    public static ProtectSymbol Icon(ShieldTraffic traffic) => traffic switch
    {
        ShieldTraffic.DnsOnly => ProtectSymbol.GlobeShield,
        ShieldTraffic.Nextcloud => ProtectSymbol.Globe,
        _ => ProtectSymbol.CloudLockFill,
    };
    /// <summary>
    /// Any level outside the three named ones falls back to the plain shield.
    /// </summary>
    public static ProtectSymbol Icon(ShieldLevel level) => level switch
    {
        ShieldLevel.Basic => ProtectSymbol.ShieldHalf,
        ShieldLevel.Moderate => ProtectSymbol.ShieldFill,
        ShieldLevel.Strict => ProtectSymbol.CheckmarkShieldFill,
        _ => ProtectSymbol.Shield,
    };

    /// <summary>Window hero symbol: a state mark, not the shield family — the mode buttons already show traffic.</summary>
    public static ProtectSymbol HeroSymbol(ProtectShield shield)
    {
        // Same precedence as `Glyph`: transitioning, then off, then on split by `FullTraffic`.
        if (shield.IsTransitioning) return ProtectSymbol.Ellipsis;
        if (!shield.IsOn) return ProtectSymbol.PowerBold;
        return shield.DisplayTraffic == ShieldTraffic.FullTraffic ? ProtectSymbol.LockFill : ProtectSymbol.CheckmarkBold;
    }

    /// <summary>Raw Segoe Fluent glyph codepoint for a shield state,
    /// for surfaces that render text only (the sidebar <c>NavigationViewItem.Icon</c>).</summary>
    public static string SidebarGlyph(ProtectShield shield)
    {
        // A transitioning shield and a plain off shield return the same glyph. An off shield
        // returns a different glyph only when cut off, and an on shield picks its glyph by
        // `DisplayTraffic`.
        if (!shield.IsOn && !shield.IsTransitioning && !shield.CloudCutOff) return "\uEA18";
        if (shield.IsTransitioning) return "\uEA18";
        if (!shield.IsOn) return "\uE730";
        return shield.DisplayTraffic == ShieldTraffic.FullTraffic ? "\uE705" : "\uE83D";
    }

    /// <summary>
    /// Scales the existing alpha rather than replacing it. For example, A 255 with opacity 0.5
    /// gives 127.5, which `Math.Round` rounds to even, giving 128.
    /// </summary>
    public static Windows.UI.Color WithAlpha(Windows.UI.Color c, double opacity) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(c.A * opacity), c.R, c.G, c.B);

    /// <summary>
    /// Moves each color channel toward 255 by the given fraction and truncates the result; alpha is
    /// kept. For example, G 126 with amount 0.5 gives 126 + 129 × 0.5 = 190.5, stored as 190.
    /// </summary>
    public static Windows.UI.Color Lighten(Windows.UI.Color c, double amount) =>
        Windows.UI.Color.FromArgb(c.A,
            (byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));

    /// <summary>Dark unless the nearest themed ancestor resolves to Light — covers the OS
    /// theme (ElementTheme.Default) and explicit overrides uniformly.</summary>
    public static bool IsDark(FrameworkElement? element)
    {
        // Uses the element's resolved theme when it is Light or Dark. A null element or `Default`
        // falls back to the application's requested theme.
        if (element is not null && element.ActualTheme != ElementTheme.Default)
            return element.ActualTheme == ElementTheme.Dark;
        return Application.Current.RequestedTheme == ApplicationTheme.Dark;
    }

    /// <summary>
    /// A resource that isn't a `Brush` throws `InvalidCastException` at the cast.
    /// </summary>
    public static Brush Resource(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Always fully opaque.
    /// </summary>
    private static Windows.UI.Color Rgb(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(255, r, g, b);
}

/// <summary>
/// Theme-aware brushes for a card, recolored in place whenever the theme changes.
/// </summary>
internal sealed class ProtectPalette
{
    /// <summary>
    /// Each brush is created once and never replaced. `Apply` only changes its `Color`, so every
    /// element holding it repaints.
    /// </summary>
    public SolidColorBrush Primary { get; } = new();
    public SolidColorBrush Secondary { get; } = new();
    public SolidColorBrush Tertiary { get; } = new();
    public SolidColorBrush Card { get; } = new();
    public SolidColorBrush CardStroke { get; } = new();
    public bool Dark { get; private set; }

    /// <summary>
    /// Defaults to light colors until a caller applies the real theme.
    /// </summary>
    public ProtectPalette(bool dark = false) => Apply(dark);

    public void Apply(bool dark)
    {
        Dark = dark;
        // Dark theme uses white with partial alpha and light theme uses black. The alpha steps
        // down from `Primary` to `Tertiary`, and `Card` and `CardStroke` share one alpha per
        // theme.
        Primary.Color = dark ? Windows.UI.Color.FromArgb(255, 255, 255, 255) : Windows.UI.Color.FromArgb(228, 0, 0, 0);
        Secondary.Color = dark ? Windows.UI.Color.FromArgb(197, 255, 255, 255) : Windows.UI.Color.FromArgb(158, 0, 0, 0);
        Tertiary.Color = dark ? Windows.UI.Color.FromArgb(135, 255, 255, 255) : Windows.UI.Color.FromArgb(114, 0, 0, 0);
        Card.Color = dark ? Windows.UI.Color.FromArgb(14, 255, 255, 255) : Windows.UI.Color.FromArgb(14, 0, 0, 0);
        CardStroke.Color = dark ? Windows.UI.Color.FromArgb(18, 255, 255, 255) : Windows.UI.Color.FromArgb(18, 0, 0, 0);
    }
}
