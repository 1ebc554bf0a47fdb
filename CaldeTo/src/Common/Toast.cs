/*
 * Shows a short message, with an optional glyph, in a popup centered near the bottom of the given
 * XamlRoot. The popup is closed after a delay on the content's dispatcher queue.
 */
using System.Numerics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Shell;

namespace CaldeTo.Views.Common;

/// <summary>Aviso flotante sobre la página: se muestra durante unos segundos en la
/// parte inferior y se va solo.</summary>
public static class Toast
{
    public static void Show(XamlRoot? root, string text, string? glyph = null, double seconds = 2.5)
    {
        // Without a root there is nothing to attach the popup to, so nothing is shown.
        if (root == null) return;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (glyph != null)
            stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
        stack.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
            VerticalAlignment = VerticalAlignment.Center
        });
        var border = new Border
        {
            Child = stack,
            Padding = new Thickness(16, 10, 16, 10),
            CornerRadius = new CornerRadius(20),
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Brush)Application.Current.Resources["SurfaceStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 16)
        };
        // Light dismiss is off, so clicking elsewhere does not close it; only the timer does.
        var popup = new Popup { XamlRoot = root, Child = border, IsLightDismissEnabled = false };
        // Offsets are set on Loaded because the border's actual size is only known after layout.
        // With a 1000-wide root and a 300-wide border, the horizontal offset is 350, and the
        // bottom edge sits 28 pixels above the root's bottom.
        border.Loaded += (_, _) =>
        {
            popup.HorizontalOffset = (root.Size.Width - border.ActualWidth) / 2;
            popup.VerticalOffset = root.Size.Height - border.ActualHeight - 28;
        };
        popup.IsOpen = true;
        // Closing is scheduled after the given number of seconds, 2.5 by default, using the root
        // content's dispatcher queue.
        if (root.Content?.DispatcherQueue is DispatcherQueue dq)
            UiDelay.After(dq, seconds, () => popup.IsOpen = false);
    }
}
