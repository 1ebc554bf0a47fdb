using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>
/// El menú contextual de foto que se comparte entre las vistas de fotos. Cada vista indica
/// qué acciones estructurales le corresponden (carrete, "Mis álbumes" o dentro de un álbum).
/// </summary>
internal static class AlbumPhotoMenu
{
    /// <summary>
    /// Añade al menú las entradas que proceden. <paramref name="userAlbumId"/> solo está en
    /// el álbum abierto: sin él no hay "Quitar del álbum"; con él, además, se puede fijar la
    /// portada y el álbum no aparece entre los destinos de "Añadir a álbum".
    /// </summary>
    public static void Fill(
        IList<MenuFlyoutItemBase> menu,
        IReadOnlyList<DavItem> items,
        Guid? userAlbumId,
        Action<IReadOnlyList<string>> onNewAlbum,
        Action<IReadOnlyList<DavItem>> onDelete,
        Action<string> onToast,
        Action<DavItem>? onPreview = null)
    {
        var store = AlbumStore.Shared;
        var paths = items.Select(i => i.RelPath).ToList();

        // Preview always opens the first selected item.
        if (items.Count > 0 && onPreview != null)
            menu.Add(Ui.MenuItem(Loc.T("Vista previa"), "\uE890", () => onPreview(items[0])));

        // The entry removes favourites only when every item is already a favourite. A mixed or
        // empty selection shows "Añadir". The same toggle call handles both cases.
        bool allFav = items.Count > 0 && items.All(i => store.IsFavorite(i.RelPath));
        menu.Add(Ui.MenuItem(Loc.T(allFav ? "Quitar de favoritos" : "Añadir a favoritos"),
            allFav ? "\uEA92" : "\uEB51", () => store.ToggleFavorites(paths)));

        var addMenu = new MenuFlyoutSubItem
        {
            Text = Loc.T("Añadir a álbum"),
            Icon = new FontIcon { Glyph = "\uECC8", FontFamily = Ui.Icons },
        };
        // Inside an album, that album is left out of the targets. The sort gets an empty
        // dictionary, so it has no items to go on.
        var albums = AlbumSorting.Sorted(AlbumSort.Recent, store.Albums.Where(a => userAlbumId == null || a.Id != userAlbumId), new Dictionary<string, DavItem>());
        foreach (var a in albums)
        {
            // The id is copied into a local so each menu entry adds to its own album.
            var target = a.Id;
            addMenu.Items.Add(Ui.MenuItem(a.Name, null, () =>
            {
                int added = store.Add(paths, target);
                // store.Add returns how many were actually new. Zero means all were already there.
                onToast(added > 0 ? Loc.F("%lld añadidas al álbum", added) : Loc.T("Ya estaban en el álbum"));
            }));
        }
        // The separator appears only when there are existing albums above "Nuevo álbum…".
        if (albums.Count > 0) addMenu.Items.Add(new MenuFlyoutSeparator());
        addMenu.Items.Add(Ui.MenuItem(Loc.T("Nuevo álbum…"), "\uE710", () => onNewAlbum(paths)));
        menu.Add(addMenu);

        menu.Add(new MenuFlyoutSeparator());
        menu.Add(Ui.MenuItem(Loc.T("Descargar"), "\uE896", () => AlbumActions.Download(items, onToast)));
        // A public link is offered only for a single item.
        if (items.Count == 1)
            menu.Add(Ui.MenuItem(Loc.T("Copiar enlace público"), "\uE71B", () => AlbumActions.CopyPublicLink(items[0], onToast)));

        if (userAlbumId is { } albumId)
        {
            menu.Add(new MenuFlyoutSeparator());
            if (items.Count == 1)
                menu.Add(Ui.MenuItem(Loc.T("Establecer como portada"), "\uE734", () =>
                {
                    store.SetCover(albumId, items[0].RelPath);
                    onToast(Loc.T("Portada actualizada"));
                }));
            menu.Add(Ui.MenuItem(Loc.T("Quitar del álbum"), "\uE738", () =>
            {
                store.Remove(paths, albumId);
                // The count reported is the selection size, not what the store actually removed.
                onToast(Loc.F("%lld quitadas del álbum", items.Count));
            }));
        }

        menu.Add(new MenuFlyoutSeparator());
        // The entry only hands the items to the view. Any confirmation and the deletion itself
        // happen there.
        menu.Add(Ui.MenuItem(Loc.T("Eliminar del servidor…"), "\uE74D", () => onDelete(items), true));
    }
}
