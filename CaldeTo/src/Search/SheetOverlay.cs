/*
 * Builds a dimmed layer the size of the window inside a Popup, with the given content placed on a
 * centred card below a close button. Show runs the constructor, which hooks the root and lays the
 * sheet out, and only then opens the popup. Each XamlRoot change resizes the layer and clamps the
 * card again. Close, a tap on the dim layer, Esc and the popup's own Closed event all lead to
 * Finish. Finish acts once: it unhooks the root and raises Closed.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace CaldeTo.Views.Search;

/// <summary>
/// A modal sheet inside the window: the page dims, a rounded card holds the content under a small
/// bar with the close control. The card keeps its asked size within its bounds and the window.
/// Clicking the dimmed page or pressing Esc closes it.
/// </summary>
public sealed class SheetOverlay
{
    /// <summary>
    /// Gap left between the card and each edge of the window, so the card is at most the window
    /// size less twice this.
    /// </summary>
    private const double Margin = 24;

    private readonly XamlRoot _root;
    private readonly Popup _popup;
    private readonly Grid _layer;
    private readonly Border _card;
    private readonly double _width, _height, _minWidth, _minHeight, _maxWidth, _maxHeight;
    /// <summary>
    /// Set by Finish, so Closed is raised once even though both Close and the popup's Closed event
    /// call Finish.
    /// </summary>
    private bool _closed;

    public event Action? Closed;

    public bool IsOpen => !_closed && _popup.IsOpen;

    private SheetOverlay(XamlRoot root, UIElement content, double width, double height,
        double minWidth, double minHeight, double maxWidth, double maxHeight)
    {
        _root = root;
        (_width, _height, _minWidth, _minHeight, _maxWidth, _maxHeight) = (width, height, minWidth, minHeight, maxWidth, maxHeight);

        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToolTipService.SetToolTip(close, Core.Localization.Loc.T("Cerrar"));
        close.Click += (_, _) => Close();

        var body = new Grid { Padding = new Thickness(4) };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(close);
        // Grid.SetRow takes a FrameworkElement, so content must be one, or this cast throws
        // InvalidCastException.
        Grid.SetRow((FrameworkElement)content, 1);
        body.Children.Add(content);

        _card = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(12),
            Background = SearchUi.SheetBackground,
            BorderBrush = (Brush)Application.Current.Resources["SurfaceStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32),
        };
        // Taps on the card stay inside it; only the dimmed page behind closes the sheet.
        _card.Tapped += (_, e) => e.Handled = true;

        _layer = new Grid
        {
            Background = (Brush)Application.Current.Resources["SmokeFillColorDefaultBrush"],
            Children = { _card },
        };
        // Taps on the card are marked handled, so only taps on the dim area around it get here.
        _layer.Tapped += (_, _) => Close();
        _layer.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape) return;
            // Marked handled so Esc goes no further up the tree once it has closed the sheet.
            e.Handled = true;
            Close();
        };

        _popup = new Popup { XamlRoot = root, Child = _layer };
        // Also runs when the popup closes without Close being called; _closed keeps the second
        // caller from doing anything.
        _popup.Closed += (_, _) => Finish();
        // Unhooked in Finish, so a closed sheet stops laying out and the root's event no longer
        // holds a delegate to it.
        root.Changed += OnRootChanged;
        // Sizes are set before Show opens the popup, so the card has its final size in its first
        // frame.
        Layout();
    }

    public static SheetOverlay Show(XamlRoot root, UIElement content, double width, double height,
        double minWidth, double minHeight, double maxWidth, double maxHeight)
    {
        var sheet = new SheetOverlay(root, content, width, height, minWidth, minHeight, maxWidth, maxHeight);
        sheet._popup.IsOpen = true;
        return sheet;
    }

    public void Close()
    {
        if (_closed) return;
        // Closing the popup also raises its Closed event; whichever path reaches Finish first does
        // the work.
        _popup.IsOpen = false;
        Finish();
    }

    private void Finish()
    {
        if (_closed) return;
        _closed = true;
        _root.Changed -= OnRootChanged;
        Closed?.Invoke();
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Layout();

    private void Layout()
    {
        var size = _root.Size;
        _layer.Width = size.Width;
        _layer.Height = size.Height;
        // The asked size is held within its own bounds first, then within the window less a margin.
        _card.Width = Math.Min(Math.Clamp(_width, _minWidth, _maxWidth), Math.Max(0, size.Width - 2 * Margin));
        // For example, an asked 800×600 with bounds of 400–900 wide and 300–700 high, in a 700×500
        // window: the width is min(800, 652) = 652 and the height is min(600, 452) = 452. In a
        // window narrower than 48 the limit becomes 0, not a negative size.
        _card.Height = Math.Min(Math.Clamp(_height, _minHeight, _maxHeight), Math.Max(0, size.Height - 2 * Margin));
    }
}
