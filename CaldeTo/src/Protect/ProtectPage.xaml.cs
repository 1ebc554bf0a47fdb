/*
 * Builds the Protect page's whole visual tree in code, then keeps it in step with the shared
 * shield object's state. The constructor creates the long-lived controls. The first OnLoaded calls
 * Build once, and every load subscribes to the shield's PropertyChanged and starts a one-second
 * clock; unloading reverses both. Update is the single refresh path: it compares the shield
 * against the _shown* fields and then drives the hero, main button, notice, service banner,
 * traffic cards, level tiles, threat chips and filter-check row. Width and theme changes reuse the
 * same controls, reparenting them or recoloring their brushes before refreshing without animation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Protect;
using CaldeTo.Views.Common;
using Windows.Foundation;

namespace CaldeTo.Views.Protect;

public sealed partial class ProtectPage : Page
{
    /// <summary>
    /// Scroller width, in pixels, at or above which the side-by-side layout is used; a width of 700
    /// gives the wide layout and 699.5 the narrow one.
    /// </summary>
    private const double WideThreshold = 700;

    /// <summary>
    /// Every Update reads its state from this shared instance, and its PropertyChanged drives
    /// animated refreshes only while the page is loaded.
    /// </summary>
    private readonly ProtectShield _shield;
    /// <summary>
    /// Created for light mode and shared with each traffic card and level tile; ApplyTheme passes
    /// it the current dark flag.
    /// </summary>
    private readonly ProtectPalette _palette;
    /// <summary>
    /// Starts true and is recomputed on first load; LayoutHero and LayoutTrafficCards branch on it.
    /// </summary>
    private bool _wide;
    private bool _dark;
    /// <summary>
    /// Set once when Build runs; Update and SetWide return early until then, because theme and size
    /// events can arrive before the controls are placed.
    /// </summary>
    private bool _built;

    /// <summary>
    /// True from the moment a filter check starts until its await completes; it disables the check
    /// button and shows the ring.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Last check result; Update clears it when traffic or level changes, so a result from an older
    /// setting is not shown.
    /// </summary>
    private FilterCheck? _check;

    /// <summary>
    /// Last traffic and level seen by Update, compared each time to detect a change that
    /// invalidates _check.
    /// </summary>
    private ShieldTraffic _shownTraffic;
    private ShieldLevel _shownLevel;
    /// <summary>
    /// Last headline and notice shown, so a fade runs only on a real change rather than on every
    /// refresh.
    /// </summary>
    private string? _shownHeadline;
    private string? _shownNotice;

    /// <summary>
    /// Ticks on the UI thread every second to refresh the connected time; started in OnLoaded and
    /// stopped in OnUnloaded.
    /// </summary>
    private readonly DispatcherTimer _clock;

    /// <summary>
    /// The hero card; its two gradient stops are kept as fields so Update can animate their colors.
    /// </summary>
    private readonly Border _hero;
    private readonly GradientStop _heroTop;
    private readonly GradientStop _heroBottom;
    private readonly Grid _heroLayout;
    private readonly ShieldHero _shieldHero;
    private readonly StackPanel _statusTexts;
    private readonly TextBlock _headline;
    private readonly TextBlock _subline;
    private readonly StackPanel _metaRow;
    private readonly StackPanel _timerLabel;
    private readonly TextBlock _timerText;
    private readonly StackPanel _exitLabel;
    private readonly TextBlock _exitText;
    /// <summary>
    /// Holds exactly one child at a time, either _notConfigured, _offButton or _onButton, chosen by
    /// UpdateMainButton.
    /// </summary>
    private readonly Grid _buttonSlot;
    private readonly TextBlock _notConfigured;
    private readonly Button _offButton;

    /// <summary>
    /// Not readonly because BuildHero creates it, so it is null until Build runs.
    /// </summary>
    private Button _onButton;

    /// <summary>
    /// Gradient filling the on button; UpdateMainButton animates its two stops to the current
    /// traffic tint.
    /// </summary>
    private readonly LinearGradientBrush _onGradient;
    private readonly GradientStop _onStart;
    private readonly GradientStop _onEnd;
    /// <summary>
    /// Created in BuildHero along with the button, and recolored by UpdateMainButton.
    /// </summary>
    private ProtectShadow _onShadow;
    private readonly ProtectGlyph _onIcon;
    private readonly ProgressRing _onRing;
    private readonly TextBlock _onText;

    /// <summary>
    /// Collapsed at first; UpdateNotice fades it in and out as the shield's Notice text comes and
    /// goes.
    /// </summary>
    private readonly Border _notice;
    private readonly TextBlock _noticeText;

    /// <summary>
    /// Created without a color and shared by glyphs, text and backgrounds in the notice and service
    /// banner; ApplyTheme sets their Color, so every user recolors at once.
    /// </summary>
    private readonly SolidColorBrush _orangeBrush;
    private readonly SolidColorBrush _orangeSoftBrush;

    /// <summary>
    /// Warning banner shown by UpdateServiceBanner when the background service cannot be used.
    /// </summary>
    private readonly Border _serviceBanner;
    private readonly TextBlock _serviceTitle;
    private readonly TextBlock _serviceDetail;
    private readonly Button _serviceButton;
    private readonly ProgressRing _serviceRing;

    /// <summary>
    /// The section holds its title at index 0 and, at index 1, a panel that LayoutTrafficCards
    /// rebuilds. _cards keeps the cards themselves, so they survive those rebuilds.
    /// </summary>
    private readonly StackPanel _trafficSection;
    private readonly List<TrafficCard> _cards = new();

    /// <summary>
    /// Level tiles and threat chips are built once and only restyled by Update; their lists let
    /// Update reach each one.
    /// </summary>
    private readonly StackPanel _levelSection;
    private readonly Grid _tiles;
    private readonly List<LevelTile> _levelTiles = new();
    private readonly TextBlock _levelDetail;
    private readonly ProtectChipFlow _chips;
    private readonly List<ThreatChip> _threatChips = new();

    /// <summary>
    /// Row with the check button and, in one shared cell, either the progress ring or the result.
    /// </summary>
    private readonly Grid _checkRow;
    private readonly Button _checkButton;
    private readonly ProgressRing _checkRing;
    private readonly StackPanel _checkResult;
    private readonly ProtectGlyph _checkIcon;
    private readonly TextBlock _checkText;

    /// <summary>
    /// Both notes are built once and shown or hidden by Update.
    /// </summary>
    private readonly Grid _dnsNote;
    private readonly Grid _requiresVpnRow;

    public ProtectPage()
    {
        // Reads the shared instance, so this page and any other user see the same state.
        _shield = ProtectShield.Shared;
        _palette = new ProtectPalette(false);
        _wide = true;

        // One-second interval, enough for the m:ss or h:mm:ss text UpdateTimer writes.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        _hero = new Border { CornerRadius = new CornerRadius(24), BorderThickness = new Thickness(1) };
        _heroTop = new GradientStop { Offset = 0 };
        _heroBottom = new GradientStop { Offset = 1 };
        _heroLayout = new Grid();
        _shieldHero = new ShieldHero();
        _statusTexts = new StackPanel { Spacing = 8 };
        _headline = new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        _subline = new TextBlock { FontSize = 17, TextWrapping = TextWrapping.Wrap };
        _metaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 2, 0, 0) };
        _timerLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        _timerText = new TextBlock { FontSize = 13, FontWeight = FontWeights.Medium };
        _exitLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        _exitText = new TextBlock { FontSize = 13, FontWeight = FontWeights.Medium };
        _buttonSlot = new Grid();
        _notConfigured = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        _offButton = new Button();

        _onGradient = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        _onStart = new GradientStop { Offset = 0 };
        _onEnd = new GradientStop { Offset = 1 };
        _onIcon = new ProtectGlyph(ProtectSymbol.Power, 17, new SolidColorBrush(Colors.White));
        _onRing = new ProgressRing
        {
            Width = 16,
            Height = 16,
            IsActive = false,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Colors.White),
        };
        _onText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
        };

        _notice = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Visibility = Visibility.Collapsed,
        };
        _noticeText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

        _orangeBrush = new SolidColorBrush();
        _orangeSoftBrush = new SolidColorBrush();

        _serviceBanner = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Visibility = Visibility.Collapsed,
        };
        _serviceTitle = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _serviceDetail = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        _serviceButton = new Button { CornerRadius = Corners.Of(8), VerticalAlignment = VerticalAlignment.Center };
        _serviceRing = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };

        _trafficSection = new StackPanel { Spacing = 12 };

        _levelSection = new StackPanel { Spacing = 14 };
        _tiles = new Grid { ColumnSpacing = 10 };
        _levelDetail = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        _chips = new ProtectChipFlow { Spacing = 8 };

        _checkRow = new Grid { ColumnSpacing = 12 };
        _checkButton = new Button { CornerRadius = Corners.Of(8), MinHeight = 32, Padding = new Thickness(14, 6, 14, 6) };
        _checkRing = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        _checkResult = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        _checkIcon = new ProtectGlyph(ProtectSymbol.CheckmarkCircleFill, 14, new SolidColorBrush(Colors.Green));
        _checkText = new TextBlock { FontSize = 13, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap };

        _dnsNote = new Grid { ColumnSpacing = 6 };
        _requiresVpnRow = new Grid { ColumnSpacing = 6 };

        // Runs after the fields exist and before the handlers below, since Scroller is only
        // available once the markup has loaded.
        InitializeComponent();

        // Seeding these with the current values means the first Update sees no traffic or level
        // change.
        _shownTraffic = _shield.Traffic;
        _shownLevel = _shield.Level;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The theme flag is read from the element, then brushes are recolored and a full refresh
        // runs without animation, since tints depend on _dark.
        ActualThemeChanged += (_, _) =>
        {
            _dark = ShieldAppearance.IsDark(this);
            ApplyTheme();
            Update(false);
        };
        // Every resize asks for a layout mode; SetWide ignores it before Build and when the mode
        // is unchanged.
        Scroller.SizeChanged += (_, e) => SetWide(e.NewSize.Width >= WideThreshold);
        _clock.Tick += (_, _) => UpdateTimer();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Re-read on every load, since the theme can change while the page is unloaded.
        _dark = ShieldAppearance.IsDark(this);
        if (!_built)
        {
            _built = true;
            // A width of 0 or less means the scroller has not been measured yet, so wide is
            // assumed; a later SizeChanged corrects it through SetWide.
            _wide = Scroller.ActualWidth <= 0 || Scroller.ActualWidth >= WideThreshold;
            Build();
        }
        // Subscribing on each load and unsubscribing on each unload leaves exactly one handler
        // attached however often the page is reloaded.
        _shield.PropertyChanged += OnShieldChanged;
        ApplyTheme();
        Update(false);
        _clock.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _shield.PropertyChanged -= OnShieldChanged;
        _clock.Stop();
    }

    private void OnShieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The changed property's name is not examined; any change triggers a full animated Update.
        Update(true);
    }

    // MARK: Layout

    private void Build()
    {
        // Each Build* step creates and wires a section; none of them places it in the page.
        BuildHero();
        BuildNotice();
        BuildServiceBanner();
        BuildTrafficSection();
        BuildLevelSection();

        // The order of the Column children is the on-screen order from top to bottom: hero,
        // service banner, notice, traffic, level, footer.
        Column.Children.Add(_hero);
        Column.Children.Add(_serviceBanner);
        Column.Children.Add(_notice);
        Column.Children.Add(_trafficSection);
        Column.Children.Add(_levelSection);
        Column.Children.Add(BuildFooter());

        // The layout passes run last, because they place controls that the Build* steps have just
        // created.
        LayoutHero();
        LayoutTrafficCards();
    }

    private void BuildHero()
    {
        // Diagonal gradient from the top-left corner to the bottom-right; its stops are the
        // _heroTop and _heroBottom fields that Update animates.
        var background = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        background.GradientStops.Add(_heroTop);
        background.GradientStops.Add(_heroBottom);
        _hero.Background = background;
        _hero.BorderBrush = _palette.CardStroke;
        _hero.Child = _heroLayout;

        _subline.Foreground = Secondary();
        _metaRow.Children.Add(_timerLabel);
        _metaRow.Children.Add(_exitLabel);
        _timerLabel.Children.Add(Aligned(new ProtectGlyph(ProtectSymbol.Clock, 14, Secondary())));
        _timerLabel.Children.Add(_timerText);
        ToolTipService.SetToolTip(_timerLabel, Loc.T("Tiempo conectado"));
        _exitLabel.Children.Add(Aligned(new ProtectGlyph(ProtectSymbol.Connected, 14, Secondary())));
        _exitLabel.Children.Add(_exitText);
        _timerText.Foreground = Secondary();
        _exitText.Foreground = Secondary();

        _statusTexts.Children.Add(_headline);
        _statusTexts.Children.Add(_subline);
        _statusTexts.Children.Add(_metaRow);

        _notConfigured.Text = Loc.T("Protect se activa al iniciar sesión con tu cuenta AlsalixLink.");
        _notConfigured.Foreground = Secondary();

        // The off button stretches to the width of its slot, whose maximum width LayoutHero caps.
        _offButton.Content = new TextBlock { Text = Loc.T("Desactivar"), FontSize = 14, FontWeight = FontWeights.SemiBold };
        _offButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _offButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        _offButton.MinHeight = 44;
        _offButton.CornerRadius = Corners.Of(12);
        _offButton.Padding = new Thickness(16, 8, 16, 8);
        // Passes the page's XamlRoot along with the request.
        _offButton.Click += async (_, _) => await ProtectActions.TurnOffAsync(XamlRoot);

        // The on button has no default chrome: a rounded rectangle filled with _onGradient, a
        // shadow host behind it, and the icon, ring and label on top.
        _onGradient.GradientStops.Add(_onStart);
        _onGradient.GradientStops.Add(_onEnd);
        var fill = new Rectangle { RadiusX = 12, RadiusY = 12, Fill = _onGradient };
        var shadowHost = new Grid();
        _onShadow = new ProtectShadow(shadowHost, fill, 28f, 6f);

        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 14),
        };
        label.Children.Add(Aligned(_onIcon));
        label.Children.Add(_onRing);
        label.Children.Add(_onText);

        // Child order sets draw order, so the shadow host is added first to sit beneath the fill,
        // and the label last.
        var content = new Grid();
        content.Children.Add(shadowHost);
        content.Children.Add(fill);
        content.Children.Add(label);

        // PressableStyle reads the page's resources, so this must run after InitializeComponent.
        _onButton = new Button { Style = PressableStyle, Content = content };
        _onButton.Click += async (_, _) => await _shield.TurnOnAsync();
    }

    private void LayoutHero()
    {
        // In XAML an element can have only one parent, so the three reused views are detached from
        // any panel left by an earlier layout before being placed again.
        foreach (FrameworkElement view in new FrameworkElement[] { _shieldHero, _statusTexts, _buttonSlot })
        {
            (view.Parent as Panel)?.Children.Remove(view);
        }
        // Clearing the children and both definition lists lets the wide and narrow branches each
        // start from an empty grid.
        _heroLayout.Children.Clear();
        _heroLayout.ColumnDefinitions.Clear();
        _heroLayout.RowDefinitions.Clear();

        // Wide layouts left-align the texts beside the shield; narrow layouts center them beneath
        // it.
        var alignment = _wide ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        var centered = _wide ? TextAlignment.Left : TextAlignment.Center;
        _statusTexts.HorizontalAlignment = _wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        _headline.TextAlignment = _subline.TextAlignment = centered;
        _subline.HorizontalAlignment = _metaRow.HorizontalAlignment = _headline.HorizontalAlignment = alignment;

        var controls = new Grid();
        controls.Children.Add(_buttonSlot);

        // Wide layout: an auto-width column holds the shield and a star column holds the texts and
        // the button below them.
        if (_wide)
        {
            _heroLayout.ColumnSpacing = 28;
            _heroLayout.Padding = new Thickness(12, 8, 36, 8);
            _heroLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _heroLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The button column takes the free width up to 360 px; the zero-star column receives
            // no share, so the button stays at the left.
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 360 });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) });
            controls.Margin = new Thickness(0, 10, 0, 0);

            var text = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(_statusTexts);
            text.Children.Add(controls);
            Grid.SetColumn(text, 1);

            _heroLayout.Children.Add(_shieldHero);
            _heroLayout.Children.Add(text);
        }
        else
        {
            _heroLayout.ColumnSpacing = 0;
            _heroLayout.Padding = new Thickness(0, 8, 0, 28);
            controls.MaxWidth = 420;
            controls.HorizontalAlignment = HorizontalAlignment.Stretch;
            controls.Margin = new Thickness(0, 12, 0, 0);

            var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
            _shieldHero.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(_shieldHero);
            stack.Children.Add(_statusTexts);
            stack.Children.Add(controls);

            _heroLayout.Children.Add(stack);
        }
    }

    private void BuildNotice()
    {
        // Three columns: an icon, text that fills and wraps, and a close button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new ProtectGlyph(ProtectSymbol.WarningFill, 14, _orangeBrush)
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _noticeText.Foreground = _orangeBrush;
        Grid.SetColumn(_noticeText, 1);

        var close = new Button
        {
            Content = new ProtectGlyph(ProtectSymbol.Xmark, 11, _orangeBrush),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Top,
        };
        ToolTipService.SetToolTip(close, Loc.T("Cerrar"));
        AutomationProperties.SetName(close, Loc.T("Cerrar"));
        // Only clears the shield's Notice; the banner itself is hidden by UpdateNotice when it
        // reads that value.
        close.Click += (_, _) => _shield.Notice = null;
        Grid.SetColumn(close, 2);

        row.Children.Add(icon);
        row.Children.Add(_noticeText);
        row.Children.Add(close);
        _notice.Background = _orangeSoftBrush;
        _notice.Child = row;
    }

    private void BuildServiceBanner()
    {
        // Same three-column shape as the notice, with the title and detail stacked in the middle
        // and a ring plus button on the right.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new ProtectGlyph(ProtectSymbol.WarningFill, 14, _orangeBrush)
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };

        var texts = new StackPanel { Spacing = 2 };
        _serviceTitle.Foreground = _orangeBrush;
        _serviceDetail.Foreground = Secondary();
        texts.Children.Add(_serviceTitle);
        texts.Children.Add(_serviceDetail);
        Grid.SetColumn(texts, 1);

        var action = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        action.Children.Add(_serviceRing);
        action.Children.Add(_serviceButton);
        Grid.SetColumn(action, 2);

        // Uses the application-wide accent style rather than the page's pressable style.
        _serviceButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        // One handler serves all three banner states; only the title and button text differ
        // between them.
        _serviceButton.Click += async (_, _) => await _shield.InstallServiceAsync();

        row.Children.Add(icon);
        row.Children.Add(texts);
        row.Children.Add(action);
        _serviceBanner.Background = _orangeSoftBrush;
        _serviceBanner.Child = row;
    }

    private void BuildTrafficSection()
    {
        _trafficSection.Children.Add(SectionTitle(Loc.T("Qué protege")));
        // Creates one card for each traffic option; LayoutTrafficCards places them later.
        foreach (var option in ShieldTrafficExtensions.All)
        {
            var card = new TrafficCard(option, PressableStyle, _palette);
            // Each card passes only its traffic choice, with null for the level.
            card.Click += async (_, _) => await _shield.ChooseAsync(option, null);
            _cards.Add(card);
        }
    }

    private void LayoutTrafficCards()
    {
        // Index 0 is the section title; the panel at index 1 from the previous layout is removed
        // so only one remains.
        if (_trafficSection.Children.Count > 1)
        {
            _trafficSection.Children.RemoveAt(1);
        }
        foreach (var card in _cards)
        {
            (card.Parent as Panel)?.Children.Remove(card);
        }

        Panel cards;
        // Wide: a grid with one equal star column per card, so three cards each take a third of
        // the width.
        if (_wide)
        {
            var grid = new Grid { ColumnSpacing = 14 };
            for (var i = 0; i < _cards.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(_cards[i], i);
                grid.Children.Add(_cards[i]);
            }
            cards = grid;
        }
        else
        {
            var stack = new StackPanel { Spacing = 10 };
            foreach (var card in _cards)
            {
                stack.Children.Add(card);
            }
            cards = stack;
        }

        // Tells each card which mode it is in, so it can arrange its own contents to match.
        foreach (var card in _cards)
        {
            card.SetColumns(_wide);
        }
        _trafficSection.Children.Add(cards);
    }

    private void BuildLevelSection()
    {
        _levelSection.Children.Add(SectionTitle(Loc.T("Nivel de protección")));
        var levels = ShieldLevelExtensions.All;
        // Unlike the traffic cards, the tiles always sit in one row, with one equal column per
        // level.
        for (var i = 0; i < levels.Length; i++)
        {
            var option = levels[i];
            _tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new LevelTile(option, PressableStyle, _palette);
            // Each tile passes null for the traffic choice and only its own level.
            tile.Click += async (_, _) => await _shield.ChooseAsync(null, option);
            Grid.SetColumn(tile, i);
            _tiles.Children.Add(tile);
            _levelTiles.Add(tile);
        }
        _levelSection.Children.Add(_tiles);

        var details = new StackPanel { Spacing = 12 };
        _levelDetail.Foreground = Secondary();
        details.Children.Add(_levelDetail);
        // One chip for each threat; Update highlights those the selected level blocks.
        foreach (var threat in ShieldThreatExtensions.All)
        {
            var chip = new ThreatChip(threat);
            _threatChips.Add(chip);
            _chips.Children.Add(chip);
        }
        details.Children.Add(_chips);
        _levelSection.Children.Add(details);

        var checkLabel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4, 0, 4, 0) };
        checkLabel.Children.Add(Aligned(new ProtectGlyph(ProtectSymbol.CheckmarkSeal, 15, _palette.Primary)));
        checkLabel.Children.Add(new TextBlock { Text = Loc.T("Comprobar el filtro"), FontSize = 13, FontWeight = FontWeights.SemiBold });
        _checkButton.Content = checkLabel;
        // Runs synchronously; RunCheck starts the async work itself.
        _checkButton.Click += (_, _) => RunCheck();

        _checkResult.Children.Add(Aligned(_checkIcon));
        _checkResult.Children.Add(_checkText);

        _checkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _checkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Ring and result share one cell; UpdateCheck collapses the result while checking, so they
        // never show at the same time.
        var outcome = new Grid();
        outcome.Children.Add(_checkRing);
        outcome.Children.Add(_checkResult);
        _checkRing.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(outcome, 1);
        _checkRow.Children.Add(_checkButton);
        _checkRow.Children.Add(outcome);
        _levelSection.Children.Add(_checkRow);

        // A note shown only for DNS-only traffic with filtering on; its text explains the case
        // where browser or system encrypted DNS bypasses the filter.
        _dnsNote.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _dnsNote.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _dnsNote.Children.Add(TopIcon(ProtectSymbol.InfoCircle));
        var dnsText = new TextBlock
        {
            Text = Loc.T("Con «Navegación segura», si tu navegador usa su propio «DNS seguro» (DNS sobre HTTPS), o Windows tiene activado el DNS cifrado, no pasa por el filtro: desactívalo o elige «Todo el tráfico»."),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Secondary(),
        };
        Grid.SetColumn(dnsText, 1);
        _dnsNote.Children.Add(dnsText);
        _levelSection.Children.Add(_dnsNote);
    }

    private UIElement BuildFooter()
    {
        // The first row is always shown; the second is wrapped in _requiresVpnRow so Update can
        // toggle it from the stored account value.
        var footer = new StackPanel { Spacing = 8 };
        footer.Children.Add(FooterRow(ProtectSymbol.CloudLock, Loc.T("Tu nube siempre va por Protect, elijas lo que elijas.")));
        _requiresVpnRow.Children.Add(FooterRow(ProtectSymbol.InfoCircle, Loc.T("Tu Nextcloud solo acepta conexiones a través de Protect.")));
        footer.Children.Add(_requiresVpnRow);
        return footer;
    }

    /// <summary>
    /// Two columns: an icon aligned to the top beside wrapping text.
    /// </summary>
    private Grid FooterRow(ProtectSymbol symbol, string text)
    {
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(TopIcon(symbol));
        var label = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Secondary() };
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    private void SetWide(bool wide)
    {
        // Skipped before Build and when the mode is unchanged, so ordinary resizes within one mode
        // do not rebuild the layout.
        if (!_built || wide == _wide)
        {
            return;
        }
        _wide = wide;
        LayoutHero();
        LayoutTrafficCards();
        // Refreshes without animation after a relayout.
        Update(false);
    }

    // MARK: Theming

    private void ApplyTheme()
    {
        // Orange is taken for the current theme, and its soft form is the same color at 10% alpha,
        // used for banner backgrounds.
        _palette.Apply(_dark);
        var orange = ShieldAppearance.Orange(_dark);
        _orangeBrush.Color = orange;
        _orangeSoftBrush.Color = ShieldAppearance.WithAlpha(orange, 0.1);

        // Each card and tile is told the theme as well, since each holds its own colors.
        foreach (var card in _cards)
        {
            card.ApplyTheme(_dark);
        }
        foreach (var tile in _levelTiles)
        {
            tile.ApplyTheme(_dark);
        }
    }

    // MARK: Update

    private void Update(bool animate)
    {
        // Update can be reached from theme, size and shield events before Build; without this
        // guard it would touch controls not yet placed.
        if (!_built)
        {
            return;
        }
        var shield = _shield;
        // Animated refreshes take 0.4 s; a duration of 0 applies the values at once.
        var duration = animate ? 0.4 : 0.0;

        // A new traffic or level setting invalidates the last filter check, so its result is
        // dropped.
        if (shield.Traffic != _shownTraffic || shield.Level != _shownLevel)
        {
            _shownTraffic = shield.Traffic;
            _shownLevel = shield.Level;
            _check = null;
        }

        var tint = ShieldAppearance.Tint(shield, _dark);

        // The hero fades from the tint at 13% alpha at the top-left corner to 3% at the
        // bottom-right.
        ProtectAnim.Color(_heroTop, ShieldAppearance.WithAlpha(tint, 0.13), duration);
        ProtectAnim.Color(_heroBottom, ShieldAppearance.WithAlpha(tint, 0.03), duration);

        // Transitioning takes precedence over the on state, so the hero shows busy even while IsOn
        // holds.
        var phase = shield.IsTransitioning ? ShieldHero.Phase.Busy : shield.IsOn ? ShieldHero.Phase.On : ShieldHero.Phase.Off;
        _shieldHero.Update(tint, ShieldAppearance.HeroSymbol(shield), phase, animate);

        var headline = shield.Headline;
        if (!string.Equals(headline, _shownHeadline, StringComparison.Ordinal))
        {
            _headline.Text = headline;
            // The headline fades in only when animating and when an earlier headline existed, so
            // the first display appears at once.
            if (animate && _shownHeadline is not null)
            {
                _headline.Opacity = 0;
                ProtectAnim.Fade(_headline, 1, 0.3);
            }
            _shownHeadline = headline;
        }
        _subline.Text = shield.Subline;

        // The meta row shows only when on; inside it, the timer needs ConnectedSince, and the exit
        // label uses ExitCountry if present, else ExitName.
        _metaRow.Visibility = shield.IsOn ? Visibility.Visible : Visibility.Collapsed;
        _timerLabel.Visibility = shield.ConnectedSince is not null ? Visibility.Visible : Visibility.Collapsed;
        var exit = shield.ExitCountry ?? shield.ExitName;
        _exitLabel.Visibility = exit is not null ? Visibility.Visible : Visibility.Collapsed;
        if (exit is not null)
        {
            _exitText.Text = Loc.F("Sale por %@", exit);
        }
        // Called here so the time is correct immediately instead of waiting up to a second for the
        // clock's next tick.
        UpdateTimer();

        UpdateMainButton();
        UpdateNotice();
        UpdateServiceBanner();

        // Cards and tiles stay unclickable while IsWorking holds, so no second choice can start
        // during one already in progress.
        foreach (var card in _cards)
        {
            card.Selected = shield.Traffic == card.Option;
            card.IsEnabled = !shield.IsWorking;
        }

        // When the traffic choice does not filter, the level section is dimmed to 55% opacity, its
        // tiles are disabled, and a hint replaces the level detail.
        var filters = shield.Traffic.Filters();
        _levelSection.Opacity = filters ? 1 : 0.55;
        foreach (var tile in _levelTiles)
        {
            tile.Selected = shield.Level == tile.Option;
            tile.IsEnabled = filters && !shield.IsWorking;
        }
        _levelDetail.Text = filters
            ? shield.Level.Detail()
            : Loc.T("Elige «Navegación segura» o «Todo el tráfico» para filtrar.");
        foreach (var chip in _threatChips)
        {
            // A chip is highlighted only if filtering is active and the level blocks its threat;
            // the chip transition takes 0.2 s when animated.
            chip.Update(filters && shield.Level.Blocks(chip.Threat), _dark, animate ? 0.2 : 0);
        }

        // The check only makes sense when the shield is on, filtering, and at a level other than
        // None.
        _checkRow.Visibility = filters && shield.IsOn && shield.Level != ShieldLevel.None ? Visibility.Visible : Visibility.Collapsed;
        UpdateCheck(filters && !shield.IsWorking);
        _dnsNote.Visibility = filters && shield.Traffic == ShieldTraffic.DnsOnly && shield.Level != ShieldLevel.None
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Shown only when the stored value is true; false and null both hide the row.
        _requiresVpnRow.Visibility = AccountSession.StoredRequiresVpn == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateMainButton()
    {
        // Precedence: the not-configured text first, then the off button if on or reasserting, and
        // otherwise the on button.
        var shield = _shield;
        UIElement button;
        // Reads the static Shield.IsConfigured, not the _shield instance.
        if (!Shield.IsConfigured)
        {
            button = _notConfigured;
        }
        else if (shield.IsOn || shield.Status == ShieldStatus.Reasserting)
        {
            _offButton.IsEnabled = !shield.IsWorking;
            // With full traffic the tooltip warns about what turning off exposes; otherwise it
            // repeats the subline.
            ToolTipService.SetToolTip(
                _offButton,
                shield.DisplayTraffic == ShieldTraffic.FullTraffic
                    ? Loc.T("Tu tráfico dejará de ir cifrado y se verá tu IP real.")
                    : shield.Subline);
            button = _offButton;
        }
        else
        {
            // This overload takes only the selected traffic, so the on button previews the tint of
            // the choice before connecting; the gradient runs from full color to 75% alpha, and
            // the shadow uses 35%.
            var tint = ShieldAppearance.Tint(shield.Traffic, _dark);
            ProtectAnim.Color(_onStart, tint, 0.3);
            ProtectAnim.Color(_onEnd, ShieldAppearance.WithAlpha(tint, 0.75), 0.3);
            _onShadow.Color = ShieldAppearance.WithAlpha(tint, 0.35);

            // While transitioning, the ring replaces the power icon, the label changes, and the
            // button is disabled against repeated clicks.
            var transitioning = shield.IsTransitioning;
            _onIcon.Visibility = transitioning ? Visibility.Collapsed : Visibility.Visible;
            _onRing.Visibility = transitioning ? Visibility.Visible : Visibility.Collapsed;
            _onRing.IsActive = transitioning;
            _onText.Text = transitioning ? Loc.T("Conectando…") : Loc.T("Activar Protect");
            _onButton.IsEnabled = !transitioning;

            button = _onButton;
        }

        // When the chosen element is already the slot's only child, it is left alone rather than
        // removed and re-added on every Update.
        if (_buttonSlot.Children.Count == 1 && ReferenceEquals(_buttonSlot.Children[0], button))
        {
            return;
        }
        _buttonSlot.Children.Clear();
        _buttonSlot.Children.Add(button);
    }

    private void UpdateTimer()
    {
        // With no start time, or while not on, the old text is kept; Update hides the label in
        // those cases anyway.
        if (_shield.ConnectedSince is not { } start || !_shield.IsOn)
        {
            return;
        }
        var elapsed = DateTimeOffset.Now - start;
        // A start time later than now is clamped, so the text never shows negative values.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }
        // Hours come from TotalHours, truncated, and minutes and seconds are components: 1 h 2 min
        // 5 s gives "1:02:05", 4 min 7 s gives "4:07", and 26 h keeps "26:…".
        var hours = (int)elapsed.TotalHours;
        _timerText.Text = hours > 0
            ? $"{hours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes}:{elapsed.Seconds:00}";
    }

    private void UpdateNotice()
    {
        // Ordinal comparison with the last shown notice; an unchanged notice returns without
        // touching the banner.
        var notice = _shield.Notice;
        if (string.Equals(notice, _shownNotice, StringComparison.Ordinal))
        {
            return;
        }

        if (notice is not null)
        {
            _noticeText.Text = notice;
            // Fades in only when going from no notice to a notice; replacing one notice with
            // another just swaps the text.
            if (_shownNotice is null)
            {
                ProtectAnim.Fade(_notice, 1, 0.25);
            }
        }
        else
        {
            // Fades out and collapses so the hidden banner takes no space; _noticeText keeps the
            // old text until the next notice.
            ProtectAnim.Fade(_notice, 0, 0.25, collapse: true);
        }
        _shownNotice = notice;
    }

    private void UpdateServiceBanner()
    {
        // The banner shows only when configured and when the service is not installed, stopped or
        // unreachable.
        var shield = _shield;
        var show = Shield.IsConfigured && shield.ServiceAvailability is
            VpnServiceAvailability.NotInstalled or VpnServiceAvailability.Stopped or VpnServiceAvailability.Unreachable;

        _serviceBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        // With show already limited to those three values, the default branch here covers only
        // Unreachable.
        switch (shield.ServiceAvailability)
        {
            case VpnServiceAvailability.NotInstalled:
                _serviceTitle.Text = Loc.T("El servicio de Protect no está instalado en este PC.");
                _serviceButton.Content = Loc.T("Instalar el servicio…");
                break;
            case VpnServiceAvailability.Stopped:
                _serviceTitle.Text = Loc.T("El servicio de Protect está detenido.");
                _serviceButton.Content = Loc.T("Iniciar el servicio");
                break;
            default:
                _serviceTitle.Text = Loc.T("El servicio de Protect no responde.");
                _serviceButton.Content = Loc.T("Reparar el servicio…");
                break;
        }
        _serviceDetail.Text = Loc.T("Protect usa un servicio de Windows para crear la VPN. Instalarlo pide permiso de administrador.");
        // While the install runs, the button is disabled and the ring beside it spins.
        _serviceButton.IsEnabled = !shield.IsInstallingService;
        _serviceRing.IsActive = shield.IsInstallingService;
        _serviceRing.Visibility = shield.IsInstallingService ? Visibility.Visible : Visibility.Collapsed;
    }

    // MARK: Check the filter

    private void RunCheck()
    {
        // The flag is set and the row refreshed before the async work starts, so the ring and the
        // disabled button appear at once.
        _checking = true;
        UpdateCheck(true);
        // Started and not awaited; RunCheckAsync finishes the state change itself.
        _ = RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        // The continuation resumes on the UI thread's context, so the controls can be updated
        // directly afterwards.
        _check = await _shield.CheckFilterAsync();
        _checking = false;
        // Recomputes the section's enabled state the same way Update does, since the shield may
        // have changed during the check.
        UpdateCheck(_shield.Traffic.Filters() && !_shield.IsWorking);
    }

    private void UpdateCheck(bool sectionEnabled)
    {
        // The button is enabled only when the section allows it and no check is running.
        _checkButton.IsEnabled = sectionEnabled && !_checking;
        _checkRing.IsActive = _checking;
        _checkRing.Visibility = _checking ? Visibility.Visible : Visibility.Collapsed;

        // While checking, or before any result exists, only the ring may show, and the result
        // stays collapsed.
        if (_checking || _check is not { } check)
        {
            _checkResult.Visibility = Visibility.Collapsed;
            return;
        }

        _checkResult.Visibility = Visibility.Visible;
        // Only Working counts as success, shown green with a checkmark; PartiallyWorking and every
        // other value are shown orange with a warning icon.
        var filtering = check == FilterCheck.Working;
        var color = filtering ? ShieldAppearance.Green(_dark) : ShieldAppearance.Orange(_dark);
        _checkIcon.Symbol = filtering ? ProtectSymbol.CheckmarkCircleFill : ProtectSymbol.WarningFill;
        _checkIcon.Brush = new SolidColorBrush(color);
        _checkText.Foreground = new SolidColorBrush(color);
        _checkText.Text = check switch
        {
            FilterCheck.Working => Loc.T("El filtro funciona en este PC."),
            FilterCheck.PartiallyWorking => Loc.T("Filtra anuncios, pero aún no el contenido adulto: espera unos minutos (caché) y vuelve a comprobarlo."),
            _ => Loc.T("Este PC no está pasando por el filtro."),
        };
    }

    // MARK: Small helpers

    internal Style PressableStyle => (Style)Resources["ShieldPressableButtonStyle"];

    /// <summary>
    /// A method rather than a cached brush, so each caller gets whatever the palette holds at call
    /// time.
    /// </summary>
    private Brush Secondary() => _palette.Secondary;

    /// <summary>
    /// Section headings share one size and weight.
    /// </summary>
    private static TextBlock SectionTitle(string text) => new() { Text = text, FontSize = 20, FontWeight = FontWeights.Bold };

    // Centers a glyph vertically
    private static FrameworkElement Aligned(FrameworkElement icon)
    {
        // Changes the element passed in and returns it, so it can be used inline inside
        // Children.Add.
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    // Top, with its first line
    private FrameworkElement TopIcon(ProtectSymbol symbol) => new ProtectGlyph(symbol, 14, Secondary())
    {
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 2, 0, 0),
    };
}
