/*
 * Builds a centred placeholder panel: an icon, a bold title, an optional detail line and a row for
 * action controls, stacked and padded inside a stretching grid. Callers fill it through the
 * properties, which write straight into the child elements; Actions hands out the row's children
 * so callers can add controls.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Common;

public sealed class EmptyState : UserControl
{
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly StackPanel _actions;

    public EmptyState()
    {
        _icon = new FontIcon
        {
            FontSize = 44,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };
        _title = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // MaxWidth keeps long detail text wrapping within 420 px.
        _detail = new TextBlock { FontSize = 13, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
        _actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };

        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_icon);
        stack.Children.Add(_title);
        stack.Children.Add(_detail);
        stack.Children.Add(_actions);

        Content = new Grid { Padding = new Thickness(30), Children = { stack } };
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    public string Glyph { get => _icon.Glyph; set => _icon.Glyph = value; }
    /// <summary>
    /// This property is write-only and stores the localized text for the key. It shares the text
    /// block with Title, so the last write wins.
    /// </summary>
    public string TitleKey { set => _title.Text = Loc.T(value); }
    public string Title { get => _title.Text; set => _title.Text = value; }
    public string Detail
    {
        get => _detail.Text;
        set
        {
            // Null becomes empty, and empty collapses the block so the stack's spacing leaves no
            // gap.
            _detail.Text = value ?? "";
            _detail.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    public UIElementCollection Actions => _actions.Children;
}
