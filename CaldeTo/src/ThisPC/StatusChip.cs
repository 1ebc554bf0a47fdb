/*
 * Shows a sync status as a pill-shaped chip. The constructor builds a horizontal row of a progress
 * ring, an icon and one line of text inside a rounded border. Update colors all of them from the
 * status's tint, showing the ring while the status is active and the icon otherwise.
 */
using CaldeTo.Core.Sync;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Views.Common;
using Windows.UI;

namespace CaldeTo.Views.ThisPC;

public sealed class StatusChip : Grid
{
    private readonly Border _pill;
    private readonly ProgressRing _ring;
    private readonly FontIcon _icon;
    private readonly TextBlock _text;

    public StatusChip()
    {
        _pill = new Border
        {
            CornerRadius = Corners.Of(5),
            Padding = new Thickness(8, 4, 9, 4),
        };
        _ring = new ProgressRing { Width = 10, Height = 10, MinWidth = 0, MinHeight = 0, IsActive = true };
        _icon = new FontIcon { FontSize = 11 };
        // The text is held to one line and ends in an ellipsis when the chip is too narrow.
        _text = new TextBlock { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Medium, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        _ring.VerticalAlignment = _icon.VerticalAlignment = _text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_ring);
        row.Children.Add(_icon);
        row.Children.Add(_text);
        _pill.Child = row;
        Children.Add(_pill);
    }

    public void Update(SyncStatus s)
    {
        Color accent = SyncUi.TintColor(s);
        _ring.Visibility = s.IsActive ? Visibility.Visible : Visibility.Collapsed;
        _ring.IsActive = s.IsActive;
        _ring.Foreground = new SolidColorBrush(accent);
        _icon.Visibility = s.IsActive ? Visibility.Collapsed : Visibility.Visible;
        _icon.Glyph = SyncUi.Symbol(s);
        _icon.Foreground = new SolidColorBrush(accent);
        _text.Text = s.Headline;
        _text.Foreground = new SolidColorBrush(accent);
        // The alpha given to WithAlpha is 0.13 scaled by the accent's own alpha: an opaque accent
        // (A=255) gives 0.13, and A=128 gives about 0.065.
        _pill.Background = new SolidColorBrush(SyncUi.WithAlpha(accent, 0.13 * accent.A / 255.0));
    }
}
