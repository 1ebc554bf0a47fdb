/*
 * Builds a side panel that lists the user's albums as targets for dragged photos, plus a row that
 * creates a new album. Refresh rebuilds the whole list from the shared album and photo library
 * stores. It indexes library items by relative path and passes that index to each album row for
 * its cover and count, with albums in recent order. Opening an album, creating one and showing
 * messages all go through the callbacks given to the constructor. Album rows register with
 * AlbumsHomeView's drop helper and share one targeted-album field, while the new-album row handles
 * its own drag events.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

// Panel lateral de álbumes: fila "Nuevo álbum" que acepta fotos arrastradas y una fila por álbum que sirve de destino para soltarlas.
internal sealed class AlbumsDropPanel : UserControl
{
    /// <summary>
    /// Refresh fills this list and clears it again on every call, so rows never build up across
    /// refreshes.
    /// </summary>
    private readonly StackPanel _list = new() { Spacing = 4, Padding = new Thickness(12) };
    /// <summary>
    /// When this is null, no album is filtered out, because a Guid never equals a null Guid?.
    /// </summary>
    private readonly Guid? _excluding;
    private readonly Action<IReadOnlyList<string>> _onNewAlbum;
    private readonly Action<string> _onToast;
    private readonly Action<Guid> _onOpen;
    /// <summary>
    /// One field for the whole panel: every row reads and writes it through the lambdas passed to
    /// AlbumDropTarget.
    /// </summary>
    private Guid? _targeted;

    public AlbumsDropPanel(Guid? excluding, Action<IReadOnlyList<string>> onNewAlbum,
        Action<string> onToast, Action<Guid> onOpen)
    {
        _excluding = excluding;
        _onNewAlbum = onNewAlbum;
        _onToast = onToast;
        _onOpen = onOpen;
        // Horizontal scrolling is disabled so rows take the panel's width and names are cut off
        // instead of scrolling sideways.
        Content = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    // Reconstruye la lista: cabecera, fila de nuevo álbum y los álbumes ordenados por recientes.
    public void Refresh()
    {
        _list.Children.Clear();
        var title = Ui.Text(Loc.T("Mis álbumes"), 14, Microsoft.UI.Text.FontWeights.SemiBold, null, 1);
        title.Margin = new Thickness(6, 0, 6, 0);
        _list.Children.Add(title);
        var hint = Ui.Text(Loc.T("Arrastra fotos a un álbum para añadirlas"), 13, null, Ui.Secondary, 0);
        hint.Margin = new Thickness(6, 0, 6, 8);
        _list.Children.Add(hint);
        _list.Children.Add(NewAlbumRow());
        // Ordinal comparison makes paths that differ only in letter case count as different keys.
        // TryAdd keeps the first item for a repeated path and skips the later ones without
        // throwing.
        var byRel = new Dictionary<string, DavItem>(StringComparer.Ordinal);
        foreach (var item in PhotoLibraryStore.Shared.Items) byRel.TryAdd(item.RelPath, item);
        // Each album's cover and count are worked out against this same index, so they match the
        // library as it stood when Refresh ran.
        IEnumerable<UserAlbum> albums = AlbumSorting.Sorted(AlbumSort.Recent,
            AlbumStore.Shared.Albums.Where(a => a.Id != _excluding), byRel);
        foreach (var album in albums)
            _list.Children.Add(Row(album, byRel));
    }

    // Portada + nombre + cuenta, resaltada mientras se arrastra encima; clic abre el álbum y soltar sobre la fila añade.
    private FrameworkElement Row(UserAlbum album, IReadOnlyDictionary<string, DavItem> index)
    {
        // Three columns: the cover and the plus badge take their natural width, and the name and
        // count take the space left between them.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Portada: la primera foto del álbum o una caja tintada 44x44 con un icono.
        FrameworkElement cover;
        // FirstOrDefault gives null when no item of the album resolves in the index, and that
        // leads to the placeholder box.
        var coverItem = AlbumSorting.CoverItems(album, index).FirstOrDefault();
        if (coverItem is not null)
            cover = new AlbumCoverImage(coverItem.RelPath, coverItem.IsVideo, 256)
            { Width = 44, Height = 44, CornerRadius = new CornerRadius(9) };
        else
            cover = new Grid
            {
                Width = 44, Height = 44,
                Children =
                {
                    new Microsoft.UI.Xaml.Controls.Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Background = AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.15),
                    },
                    StackedAlbumCard.Center(Ui.Glyph("\uE8B9", 16, AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.7))),
                },
            };
        grid.Children.Add(cover);

        var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Ui.Text(album.Name, 14, Microsoft.UI.Text.FontWeights.Medium, null, 1));
        stack.Children.Add(Ui.Text(AlbumText.Elements(AlbumSorting.ResolvedCount(album, index)),
            12, null, Ui.Secondary, 1));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var plus = StackedAlbumCard.PlusBadge(20);
        // The badge stays hidden until the highlight callback below receives true.
        plus.Visibility = Visibility.Collapsed;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(plus, 2);
        grid.Children.Add(plus);

        // The border is always 2 wide and only its brush changes. The highlight therefore
        // recolours the row without resizing it or moving its neighbours.
        var frame = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = grid, Padding = new Thickness(6), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        var button = new Button { Style = Ui.PlainButton, Content = frame, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The handlers capture this copy of the id rather than the album object.
        var id = album.Id;
        button.Click += (_, _) => _onOpen(id);
        // The getter and setter give the drop helper access to the panel's shared _targeted field.
        // The bool callback switches the tint, the accent border and the plus badge on or off
        // together.
        AlbumsHomeView.AlbumDropTarget(button, id, t => _targeted = t, () => _targeted,
            on =>
            {
                frame.Background = on ? AlbumsPalette.Solid(AlbumsPalette.Accent, 0.18) : null;
                frame.BorderBrush = on ? Ui.AccentBrush : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                plus.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }, _onToast);
        return button;
    }

    // Fila discontinua para crear un álbum: clic lo crea vacío y soltar fotos lo crea con ellas.
    private FrameworkElement NewAlbumRow()
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var chip = new Grid { Width = 44, Height = 44 };
        // Dash lengths are multiples of StrokeThickness: 3.33 × 1.5 gives 5 px dashes and 2.67 ×
        // 1.5 gives 4 px gaps.
        chip.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            RadiusX = 9, RadiusY = 9, StrokeThickness = 1.5,
            Stroke = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.6),
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 3.3333333333333335, 2.6666666666666665 },
        });
        chip.Children.Add(StackedAlbumCard.Center(Ui.Glyph("\uE710", 14, Ui.AccentBrush, Microsoft.UI.Text.FontWeights.SemiBold)));
        grid.Children.Add(chip);
        var label = Ui.Text(Loc.T("Nuevo álbum"), 14, Microsoft.UI.Text.FontWeights.Medium,
            Ui.AccentBrush, 1);
        label.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        var frame = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = grid, Padding = new Thickness(6), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        var button = new Button { Style = Ui.PlainButton, Content = frame, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A click passes an empty list, so the callback creates an album with no photos.
        button.Click += (_, _) => _onNewAlbum(Array.Empty<string>());
        // Acepta solo contenido arrastrable a álbumes, resalta la fila mientras está encima y al soltar lee las rutas arrastradas.
        button.AllowDrop = true;
        button.DragOver += (_, e) =>
        {
            // When the data is not accepted, the handler returns without setting
            // AcceptedOperation, so the drop is refused and the row stays unhighlighted.
            if (!AlbumDragPayload.CanAccept(e.DataView)) return;
            // Copy tells the drag source that its photos stay where they are.
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.IsCaptionVisible = false;
            e.Handled = true;
            frame.Background = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.18);
            frame.BorderBrush = Ui.AccentBrush;
        };
        button.DragLeave += (_, _) =>
        {
            frame.Background = null;
            frame.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        };
        button.Drop += async (_, e) =>
        {
            // The highlight is cleared before the await so the row looks normal at once, without
            // waiting for DragLeave.
            e.Handled = true;
            frame.Background = null;
            frame.BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // The deferral keeps the drag operation open while the paths are read asynchronously.
            // The finally block completes it even if reading throws.
            var deferral = e.GetDeferral();
            List<string> paths;
            try { paths = await AlbumDragPayload.ReadAsync(e.DataView); }
            finally { deferral.Complete(); }
            // A drop that yields no paths creates nothing, unlike a click, which always creates an
            // empty album.
            if (paths.Count > 0) _onNewAlbum(paths);
        };
        return button;
    }
}
