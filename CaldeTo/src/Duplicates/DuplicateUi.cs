/*
 * Shared factories for the duplicates window: a red filled button for destructive actions, and
 * caption text for each copy.
 */
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Search;
using CaldeTo.Views.Search;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.Duplicates;

/// <summary>Controls the duplicates window builds with its own hand.</summary>
internal static class DuplicateUi
{
    public static Button DestructiveFillButton()
    {
        var button = new Button
        {
            Foreground = new SolidColorBrush(Colors.White),
            Background = SearchUi.Red,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 7, 16, 7),
            MinWidth = 110,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        };
        // Pressed background is the same red at alpha 191 of 255, about 75% opaque.
        var pressed = new SolidColorBrush(Color.FromArgb(191, SearchUi.RedColor.R, SearchUi.RedColor.G, SearchUi.RedColor.B));
        var white = new SolidColorBrush(Colors.White);
        // Overriding these theme resource keys keeps the red fill and white text through hover,
        // press and disabled states.
        button.Resources["ButtonBackground"] = SearchUi.Red;
        button.Resources["ButtonBackgroundPointerOver"] = SearchUi.Red;
        button.Resources["ButtonBackgroundPressed"] = pressed;
        button.Resources["ButtonBackgroundDisabled"] = SearchUi.Red;
        button.Resources["ButtonForeground"] = white;
        button.Resources["ButtonForegroundPointerOver"] = white;
        button.Resources["ButtonForegroundPressed"] = white;
        button.Resources["ButtonForegroundDisabled"] = white;
        // The disabled resources keep the red look, so lowering the opacity to 0.4 is what shows
        // the button as disabled.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        return button;
    }

    /// <summary>Captions lead with the reason the keeper won; any other copy shows its
    /// megapixels and file size, or its name when neither is known.</summary>
    public static string Caption(DuplicateMember m, bool isKeeper, IReadOnlyList<KeepReason> reasons)
    {
        // The keeper shows only the title of its first, most heavily weighed reason, if it has
        // any.
        if (isKeeper && reasons.Count > 0)
            return KeepReasonText.Title(reasons[0]);

        var parts = new List<string>();
        // Pixels are scaled to millions; 12,000,000 pixels is passed as 12 with one decimal
        // requested.
        if (m.Pixels is { } pixels) parts.Add($"{SearchUi.Number(pixels / 1e6, 1)} MP");
        if (m.Original?.FileSize is { } bytes) parts.Add(Format.Bytes(bytes));
        // Known parts are joined with a middle dot; with neither size known the item's name is
        // shown.
        return parts.Count == 0 ? m.Item.Name : string.Join(" · ", parts);
    }
}
