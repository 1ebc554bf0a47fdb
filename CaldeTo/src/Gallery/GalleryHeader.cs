/*
 * A Grid-based header row for a gallery section, with a star column for a trimmed bold title and
 * an auto column for a flat, accent-coloured action button. Callers set the title, button text and
 * pinned state through Configure. The button shows while pinned or while the pointer is over the
 * header, and is collapsed otherwise. Clicks are forwarded through ToggleClicked with the header
 * itself as argument, so one handler can serve many headers and use SectionIndex to tell them
 * apart.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Views.Gallery;

// Material header above a day section band: bold title on the left, the
// secondary action on the right, shown on hover or when pinned.
internal sealed class GalleryHeader : Grid
{
    /// <summary>
    /// Starts collapsed; after construction only UpdateToggle changes its visibility.
    /// </summary>
    private readonly Button _toggle;
    private bool _pinnedToggle;
    private bool _hovering;
    public event System.Action<GalleryHeader> ToggleClicked;
    private readonly TextBlock _title = new TextBlock
    {
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Stays -1 until a caller assigns it; this class never reads it.
    /// </summary>
    public int SectionIndex { get; set; } = -1;

    // rightInset takes back room the header's own right margin already leaves (the pinned header
    // has Margin 12), so the action lines up with the headers in the list (margin 12 - rightInset).
    public GalleryHeader(double rightInset = 0)
    {
        Height = GalleryMetrics.HeaderHeight;
        // Starts with the light material; Loaded and ActualThemeChanged swap in the dark one once
        // the element's actual theme is known.
        Background = ViewerUi.HeaderMaterial(false);
        ActualThemeChanged += (_, _) =>
            Background = ViewerUi.HeaderMaterial(ActualTheme == ElementTheme.Dark);
        Loaded += (_, _) =>
            Background = ViewerUi.HeaderMaterial(ActualTheme == ElementTheme.Dark);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _title.Margin = new Thickness(18, 2, 12, 0);
        Children.Add(_title);

        // With rightInset 12 the button's right margin becomes 0, so the pinned header's own
        // margin of 12 supplies the gap instead.
        _toggle = new Button
        {
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Padding = new Thickness(4, 2, 4, 2),
            MinWidth = 0,
            MinHeight = 0,
            Margin = new Thickness(0, 2, 12 - rightInset, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = ViewerUi.Res("AlsalixAccentBrush"),
            Visibility = Visibility.Collapsed,
            IsTabStop = false,
        };
        // One transparent brush serves all pointer-over and pressed slots, so the button never
        // shows a hover or press fill and its text stays accent-coloured.
        var noHighlight = new SolidColorBrush(Colors.Transparent);
        _toggle.Resources["ButtonBackgroundPointerOver"] = noHighlight;
        _toggle.Resources["ButtonBackgroundPressed"] = noHighlight;
        _toggle.Resources["ButtonBorderBrushPointerOver"] = noHighlight;
        _toggle.Resources["ButtonBorderBrushPressed"] = noHighlight;
        _toggle.Resources["ButtonForegroundPointerOver"] = ViewerUi.Res("AlsalixAccentBrush");
        _toggle.Resources["ButtonForegroundPressed"] = ViewerUi.Res("AlsalixAccentBrush");
        _toggle.Click += (_, _) => ToggleClicked?.Invoke(this);
        Grid.SetColumn(_toggle, 1);
        Children.Add(_toggle);

        PointerEntered += (_, _) => { _hovering = true; UpdateToggle(); };
        PointerExited += (_, _) => { _hovering = false; UpdateToggle(); };

        // Swallow gestures over the header instead of letting them bubble
        // to the panel underneath.
        PointerPressed += (_, e) => e.Handled = true;
        PointerReleased += (_, e) => e.Handled = true;
        RightTapped += (_, e) => e.Handled = true;
        DoubleTapped += (_, e) => e.Handled = true;
        Tapped += (_, e) => e.Handled = true;
    }

    public void Configure(string title, string toggleTitle, bool pinnedToggle)
    {
        _title.Text = title;
        _toggle.Content = toggleTitle;
        _pinnedToggle = pinnedToggle;
        UpdateToggle();
    }

    /// <summary>
    /// Clears the hover flag without waiting for PointerExited; a pinned button still stays
    /// visible.
    /// </summary>
    public void ResetHover()
    {
        _hovering = false;
        UpdateToggle();
    }

    /// <summary>
    /// Hover alone never hides a pinned button: it is visible if either flag is set.
    /// </summary>
    private void UpdateToggle() =>
        _toggle.Visibility = (_pinnedToggle || _hovering)
            ? Visibility.Visible
            : Visibility.Collapsed;
}
