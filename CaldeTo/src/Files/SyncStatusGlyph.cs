/*
 * Shows a sync folder's status as a small glyph beside a row, with the info's headline as its
 * tooltip. Update rebuilds the content from the constructor and on every change of Info.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace CaldeTo.Views.Files;

public sealed class SyncStatusGlyph : UserControl
{
    /// <summary>
    /// The change callback calls Update on each new value, so the glyph follows the bound info with
    /// no other wiring.
    /// </summary>
    public static readonly DependencyProperty InfoProperty =
        DependencyProperty.Register(nameof(Info), typeof(SyncFolderInfo), typeof(SyncStatusGlyph),
            new PropertyMetadata(null, (d, _) => ((SyncStatusGlyph)d).Update()));

    public SyncFolderInfo? Info
    {
        get => (SyncFolderInfo?)GetValue(InfoProperty);
        set => SetValue(InfoProperty, value);
    }

    public SyncStatusGlyph()
    {
        IsTabStop = false;
        Update();
    }

    private void Update()
    {
        var i = Info;
        // No info collapses the control, so it takes no space in the row.
        if (i is null)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(this, i.Headline);
        // Any kind other than Active and Idle uses the info's own glyph and tint, falling back to
        // a default glyph and gray when they are null.
        Content = i.Kind switch
        {
            SyncGlyphKind.Active =>
                new ProgressRing { IsActive = true, Width = 12, Height = 12, MinWidth = 12, MinHeight = 12 },
            SyncGlyphKind.Idle =>
                new FontIcon { Glyph = "\uEC61", FontSize = 11, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(217, 52, 199, 89)) },
            _ => new FontIcon { Glyph = i.Glyph ?? "\uE7BA", FontSize = 11, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(i.Tint ?? Colors.Gray) }
        };
    }
}
