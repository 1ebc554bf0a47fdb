using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>
/// A user album as a card: a square of up to three fanned covers (cover first), the name and the
/// count below. An album with nothing to show gets a tinted box with the picture glyph.
/// </summary>
internal sealed class StackedAlbumCard : Grid
{
    private readonly Border _glow;

    public StackedAlbumCard(string title, int count, IReadOnlyList<DavItem> covers, double side)
    {
        Width = side;
        RowSpacing = 8;
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(side) });
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var stack = new Grid { Width = side, Height = side };
        if (covers.Count == 0)
        {
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.15) });
            stack.Children.Add(Center(Ui.Glyph("\uE8B9", side * 0.28, AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.7))));
        }
        // Drawn back to front: the two others peek out tilted behind the cover, smaller and dimmer.
        for (var i = Math.Min(covers.Count, 3) - 1; i >= 0; i--)
        {
            var item = covers[i];
            var inset = i * side * 0.05;
            var image = new AlbumCoverImage(item.RelPath, item.IsVideo, 512)
            {
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(inset, 0, inset, inset * 2),
                Opacity = 1 - i * 0.15,
                Rotation = i == 0 ? 0 : i == 1 ? -4 : 4,
            };
            image.SizeChanged += (_, e) => image.CenterPoint = new System.Numerics.Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height, 0);
            stack.Children.Add(i == 0 ? new ShadowBox(image, 14, 0.18, 6, 3) : image);
        }
        _glow = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(3),
            BorderBrush = Ui.AccentBrush,
            Background = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.12),
            Margin = new Thickness(-4),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_glow);
        Children.Add(stack);

        var texts = new StackPanel { Spacing = 1 };
        texts.Children.Add(Ui.Text(title, Ui.Body, FontWeights.SemiBold, Ui.Primary, 1));
        texts.Children.Add(Ui.Text(AlbumFormat.Count(count), Ui.Callout, null, Ui.Secondary, 1));
        SetRow(texts, 1);
        Children.Add(texts);
    }

    /// <summary>The drag-over glow, while photos are held over the card.</summary>
    public bool Highlighted { set => _glow.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>Centres <paramref name="child"/> in whatever space its host gives.</summary>
    public static FrameworkElement Center(UIElement child)
    {
        if (child is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Center;
            element.VerticalAlignment = VerticalAlignment.Center;
        }
        return new Grid { Children = { child } };
    }

    /// <summary>A round accent badge with a plus: dropping here adds.</summary>
    public static FrameworkElement PlusBadge(double size) => new Grid
    {
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Ellipse { Fill = Ui.AccentBrush },
            Center(Ui.Glyph("\uE710", size * 0.5, new SolidColorBrush(Colors.White), FontWeights.Bold)),
        },
    };
}

/// <summary>A section title (20 pt semibold) with its actions on the right.</summary>
internal sealed class SectionHeader : Grid
{
    public SectionHeader(string title, UIElement? trailing)
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = Ui.Text(title, Ui.Title2, FontWeights.SemiBold, Ui.Primary, 1);
        text.FontFamily = Ui.Rounded;
        text.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(text);
        if (trailing is not FrameworkElement actions) return;
        actions.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(actions, 1);
        Children.Add(actions);
    }
}

/// <summary>The card-sized "new album" tile: a dashed square with a plus, and its label below.</summary>
internal sealed class NewAlbumTile : StackPanel
{
    public NewAlbumTile(double side)
    {
        Width = side;
        Spacing = 8;
        var square = new Grid { Width = side, Height = side };
        square.Children.Add(new Rectangle
        {
            RadiusX = 14, RadiusY = 14, StrokeThickness = 1.5,
            Stroke = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.6),
            Fill = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.05),
            StrokeDashArray = new DoubleCollection { 4, 3 },
        });
        square.Children.Add(StackedAlbumCard.Center(Ui.Glyph("\uE710", 26, Ui.AccentBrush, FontWeights.SemiBold)));
        Children.Add(square);
        Children.Add(Ui.Text(Loc.T("Nuevo álbum"), Ui.Body, FontWeights.SemiBold, Ui.AccentBrush, 1));
    }
}

/// <summary>
/// A collection (Favoritos, Destacadas, Recientes, Con personas): its cover under a dark wash, with
/// the tinted symbol, the title and the count over it. With no cover, the tint fills the tile.
/// </summary>
internal sealed class CollectionTile : Grid
{
    public CollectionTile(AlbumsHomeData.Entry entry, double side, bool dark)
    {
        var tone = AlbumsPalette.Resolve(entry.Kind.Tint, dark);
        Height = side;
        RoundedClip.Apply(this, 18);
        if (entry.Cover is { } cover)
            Children.Add(new AlbumCoverImage(cover.RelPath, cover.IsVideo, 512, tone));
        else
            Children.Add(new Border { Background = AlbumsPalette.Gradient(tone, 0.85) });
        Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = AlbumsPalette.Vertical((0, Colors.Transparent), (0.45, Colors.Transparent), (1, AlbumsPalette.Black(0.6))),
        });

        var badge = TintCircle(entry.Kind.Icon, tone, 34, 16);
        badge.Margin = new Thickness(12);
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(badge);

        var texts = new StackPanel { Spacing = 1, Margin = new Thickness(14, 0, 14, 12), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        texts.Children.Add(Ui.Text(entry.Kind.Title, Ui.Title3, FontWeights.SemiBold, new SolidColorBrush(Colors.White), 1));
        texts.Children.Add(Ui.Text(AlbumFormat.Count(entry.Count), Ui.Callout, FontWeights.Medium, AlbumsPalette.Solid(Colors.White, 0.85), 1));
        Children.Add(texts);
    }

    /// <summary>A circle filled with the tint's gradient and the white symbol in its middle.</summary>
    public static Grid TintCircle(AlbumIcon icon, Windows.UI.Color tone, double diameter, double glyphSize) => new()
    {
        Width = diameter,
        Height = diameter,
        Children =
        {
            new Ellipse { Fill = AlbumsPalette.Gradient(tone) },
            StackedAlbumCard.Center(AlbumIcons.Create(icon, glyphSize, new SolidColorBrush(Colors.White))),
        },
    };
}

/// <summary>A content category of Explore: a round cover with a tinted badge and the title below.</summary>
internal sealed class ExploreBubble : StackPanel
{
    private const double Diameter = 104;

    public ExploreBubble(AlbumsHomeData.Entry entry, bool dark)
    {
        var tone = AlbumsPalette.Resolve(entry.Kind.Tint, dark);
        Width = Diameter;
        Spacing = 8;
        var bubble = new Grid { Width = Diameter, Height = Diameter };
        if (entry.Cover is { } cover)
            bubble.Children.Add(new AlbumCoverImage(cover.RelPath, cover.IsVideo, 256, tone) { CornerRadius = new CornerRadius(Diameter / 2) });
        else
            bubble.Children.Add(new Ellipse { Fill = AlbumsPalette.Gradient(tone, 0.85) });
        var badge = CollectionTile.TintCircle(entry.Kind.Icon, tone, 28, 13);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        badge.Children.Add(new Ellipse { StrokeThickness = 2, Stroke = new SolidColorBrush(AlbumsPalette.WindowBackground(dark)) });
        bubble.Children.Add(badge);
        Children.Add(bubble);

        var title = Ui.Text(entry.Kind.Title, Ui.Callout, FontWeights.Medium, Ui.Primary, 1);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(title);
    }
}

/// <summary>A year as a portrait poster: its cover, with the year and the count over a dark wash.</summary>
internal sealed class YearPoster : Grid
{
    public YearPoster(AlbumsHomeData.YearEntry entry, double width)
    {
        Width = width;
        Height = Math.Round(width * 4 / 3);
        RoundedClip.Apply(this, 22);
        Children.Add(new AlbumCoverImage(entry.Cover.RelPath, entry.Cover.IsVideo, 512));
        Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = AlbumsPalette.Vertical((0, Colors.Transparent), (0.5, Colors.Transparent), (1, AlbumsPalette.Black(0.65))),
        });
        var texts = new StackPanel { Margin = new Thickness(16, 0, 16, 14), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        var year = Ui.Text(entry.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), 30, FontWeights.Bold, new SolidColorBrush(Colors.White), 1);
        year.FontFamily = Ui.Rounded;
        texts.Children.Add(year);
        texts.Children.Add(Ui.Text(AlbumFormat.Count(entry.Count), Ui.Callout, FontWeights.Medium, AlbumsPalette.Solid(Colors.White, 0.85), 1));
        Children.Add(texts);
    }
}
