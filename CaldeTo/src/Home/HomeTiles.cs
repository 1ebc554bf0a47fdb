using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Search;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Search;
using CaldeTo.Views.ThisPC;

namespace CaldeTo.Views.Home;

/// <summary>The title over each Home column: a glyph and a word.</summary>
public static class HomeSectionHeader
{
    public static UIElement Build(string title, string glyph) => SyncUi.SectionTitle(title, glyph);
}

/// <summary>A tile of the quick actions: a round accent icon over its title and, when there is
/// one, the keyboard shortcut.</summary>
public sealed class HomeQuickAction : Grid
{
    public HomeQuickAction(string glyph, string title, string? hint, Action click)
    {
        var body = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = SyncUi.AccentA(0.14),
            Child = SyncUi.Icon(glyph, 16, SyncUi.Accent),
        });
        body.Children.Add(SyncUi.Text(title, 13, FontWeights.SemiBold, maxLines: 2));
        if (!string.IsNullOrEmpty(hint)) body.Children.Add(SyncUi.Text(hint, 11, brush: SyncUi.Tertiary));
        var surface = new HoverSurface(new Border { Padding = new Thickness(12), Child = body }, 14,
            solid: hovered => SyncUi.Primary(hovered ? 0.08 : 0.055),
            border: hovered => SyncUi.Primary(hovered ? 0.12 : 0.07),
            pressedScale: 0.97f);
        surface.Click += (_, _) => click();
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(surface, title);
        Children.Add(surface);
    }
}

/// <summary>A photo of this day in an earlier year, with that year in its corner.</summary>
public sealed class HomeMemoryTile : PlainButton
{
    public HomeMemoryTile(DavItem item)
    {
        var thumb = new CloudThumb { RelPath = item.RelPath, IsVideo = item.IsVideo, CornerRadius = new CornerRadius(10) };
        var year = new Border
        {
            Margin = new Thickness(6), Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(SyncUi.WithAlpha(Microsoft.UI.Colors.Black, 0.45)),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Child = SyncUi.Text(item.Modified?.ToLocalTime().Year.ToString() ?? "", 11, FontWeights.SemiBold, SyncUi.White(1)),
            Visibility = item.Modified is null ? Visibility.Collapsed : Visibility.Visible,
        };
        Content = new Grid { Children = { thumb, year } };
        VisualChanged += b => thumb.Opacity = b.IsPressed ? 0.7 : b.IsHovered ? 0.85 : 1;
        ToolTipService.SetToolTip(this, item.Name);
    }
}

/// <summary>A pinned folder or file as a rounded chip.</summary>
public sealed class HomePinChip : PlainButton
{
    public HomePinChip(PinnedItem pin)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(SyncUi.Icon(pin.IsFolder ? "\uE8B7" : "\uE8A5", 13, pin.IsFolder ? SyncUi.Accent : SyncUi.Secondary));
        var name = SyncUi.Text(pin.Name, 13);
        name.MaxWidth = 220;
        row.Children.Add(name);
        Padding = new Thickness(10, 5, 12, 6);
        CornerRadius = new CornerRadius(14);
        BorderThickness = new Thickness(1);
        Content = row;
        Paint();
        VisualChanged += _ => Paint();
        ToolTipService.SetToolTip(this, "/" + pin.RelPath);
    }

    private void Paint()
    {
        Background = SyncUi.Primary(IsHovered ? 0.09 : 0.055);
        BorderBrush = SyncUi.Primary(0.07);
    }
}

/// <summary>A recent file: its icon or thumbnail, name over its folder, and date and size.</summary>
public sealed class HomeFileRow : PlainButton
{
    public HomeFileRow(IndexedFile file)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(6, 6, 8, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var item = file.ToDavItem();
        UIElement icon = item.IsMedia
            ? new CloudThumb { RelPath = file.RelPath, IsVideo = item.IsVideo, Width = 36, Height = 36, CornerRadius = new CornerRadius(6) }
            : SyncUi.Icon(file.IsFolder ? "\uE8B7" : "\uE8A5", 22, file.IsFolder ? SyncUi.Accent : SyncUi.Secondary);
        grid.Children.Add(icon);

        var names = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(SyncUi.Middle(file.Name, 13));
        names.Children.Add(SyncUi.Middle("/" + file.ParentFolder, 11, null, SyncUi.Secondary, head: true));
        Grid.SetColumn(names, 1);
        grid.Children.Add(names);

        var facts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        if (file.Modified is { } date)
            facts.Children.Add(new TextBlock { Text = SearchUi.AbbreviatedDate(date), FontSize = 11, Foreground = SyncUi.Secondary, HorizontalAlignment = HorizontalAlignment.Right });
        if (file.Size is { } size && !file.IsFolder)
            facts.Children.Add(new TextBlock { Text = Format.Bytes(size), FontSize = 11, Foreground = SyncUi.Tertiary, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(facts, 2);
        grid.Children.Add(facts);

        CornerRadius = new CornerRadius(8);
        Content = grid;
        VisualChanged += b => Background = SyncUi.Primary(b.IsHovered ? 0.06 : 0);
    }
}
