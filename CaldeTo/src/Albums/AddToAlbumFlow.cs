/*
 * Adds a set of photo paths to an album, either through a modal picker or through a context
 * submenu, and carries path lists through drag and drop. In the picker, a row click records a
 * choice and hides the dialog. Once the dialog closes, the recorded choice either adds the paths
 * to an existing album or asks for a name for a new one. Both routes end in AddTo, which reports
 * how many items were really added. For a drag, AlbumDragPayload writes the paths as
 * newline-joined text. It remembers the in-app selection until Finished is called, and on drop it
 * reads the paths back, keeping only those in the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Common;
using Windows.ApplicationModel.DataTransfer;

namespace CaldeTo.Views.Albums;

public static class AddToAlbumFlow
{
    /// <summary>
    /// Starts the picker through ShowPartial and returns its task, so callers can await until the
    /// dialog and any follow-up add or create have finished.
    /// </summary>
    public static Task ShowAsync(XamlRoot root, IReadOnlyList<string> relPaths)
    {
        Task? task = null;
        ShowPartial(root, relPaths, ref task);
        return task ?? Task.CompletedTask;
    }

    private static void ShowPartial(XamlRoot root, IReadOnlyList<string> relPaths, ref Task? task)
    {
        task = RunAsync(root, relPaths);
    }

    /// Submenú *Añadir a álbum*. Se rellena al crearse y otra vez al cargarse, porque los
    /// álbumes pueden haber cambiado entretanto.
    public static MenuFlyoutSubItem CreateMenu(XamlRoot root, Func<IReadOnlyList<string>> paths)
    {
        var sub = new MenuFlyoutSubItem
        {
            Text = Core.Localization.Loc.T("Añadir a álbum"),
            Icon = new FontIcon { Glyph = "\uECC8" },
        };
        void Fill()
        {
            sub.Items.Clear();
            // The album list is copied before iterating. Each item's lambda calls paths() at click
            // time, so it uses the selection as it is when the item is chosen.
            foreach (var album in AlbumStore.Shared.Albums.ToList())
            {
                var id = album.Id;
                // Unlike the picker, this route passes the paths to AddTo as given, without
                // normalizing or removing duplicates.
                sub.Items.Add(Ui.MenuItem(album.Name, null, () => AddTo(root, id, paths())));
            }
            // The separator appears only when at least one album exists, so an empty store shows
            // just the new-album item.
            if (AlbumStore.Shared.Albums.Count > 0) sub.Items.Add(new MenuFlyoutSeparator());
            sub.Items.Add(Ui.MenuItem(Core.Localization.Loc.T("Nuevo álbum…"), "\uE710",
                () => _ = CreateAsync(root, paths())));
        }
        Fill();
        sub.Loaded += (_, _) => Fill();
        return sub;
    }

    /// El selector "Añadir a álbum": alta directa, sin confirmar.
    private static async Task RunAsync(XamlRoot root, IReadOnlyList<string> relPaths)
    {
        // Normalizing before Distinct means two spellings of the same path count once. An empty
        // result returns without showing any dialog.
        var paths = relPaths.Select(DavPath.Normalize).Distinct().ToList();
        if (paths.Count == 0) return;

        var store = AlbumStore.Shared;
        // Row callbacks set these flags, and they are read only after the dialog has closed.
        Guid? chosen = null;
        bool create = false;

        var list = new StackPanel { Spacing = 2 };
        ContentDialog? dialog = null;

        void Choose(Guid id)
        {
            chosen = id;
        }
        void Create()
        {
            create = true;
        }

        // Botón plano, ancho de página, para las filas del picker.
        Microsoft.UI.Xaml.Controls.Button Row(
            string title, string? subtitle, UIElement icon, Action onClick)
        {
            var grid = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(6),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
            };
            grid.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            text.Children.Add(Ui.Text(title, 14, FontWeights.Medium, maxLines: 1));
            if (subtitle != null) text.Children.Add(Ui.Text(subtitle, 12, null, Ui.Secondary, 1));
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var b = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(10),
            };
            // onClick runs before Hide, so chosen or create is already set when ShowDialogAsync
            // returns.
            b.Click += (_, _) => { onClick(); dialog?.Hide(); };
            return b;
        }

        // Primera fila: crear un álbum nuevo, con un cuadro de trazo discontinuo y el signo más.
        var createIcon = new Grid
        {
            Width = 44,
            Height = 44,
            Children =
            {
                new Rectangle
                {
                    RadiusX = 9,
                    RadiusY = 9,
                    StrokeThickness = 1.5,
                    Stroke = AlbumsPalette.Solid(AlbumsPalette.Accent, 0.6),
                    StrokeDashArray = new DoubleCollection { 10.0 / 3, 8.0 / 3 },
                },
                StackedAlbumCard.Center(Ui.Glyph("\uE710", 14, Ui.AccentBrush, FontWeights.SemiBold)),
            }
        };
        list.Children.Add(Row(Core.Localization.Loc.T("Nuevo álbum…"), null, createIcon, Create));

        // Fila de un álbum: portada, nombre y nº de elementos.
        var albums = store.Albums.ToList();
        // Grouping by RelPath keeps the first item for a repeated path, so ToDictionary cannot
        // fail on duplicate keys.
        var photoMap = PhotoLibraryStore.Shared.Items
            .GroupBy(i => i.RelPath)
            .ToDictionary(g => g.Key, g => g.First());
        foreach (var album in albums)
        {
            var id = album.Id;
            // When the album has no cover item, the row falls back to a tinted tile with a glyph.
            var cover = AlbumSorting.CoverItems(album, photoMap).FirstOrDefault();
            FrameworkElement avatar = cover != null
                ? new AlbumCoverImage(cover.RelPath, cover.IsVideo, 256)
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(9)
                }
                : new Grid
                {
                    Width = 44,
                    Height = 44,
                    Children =
                    {
                        new Border { CornerRadius = new CornerRadius(9), Background = AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.15) },
                        StackedAlbumCard.Center(Ui.Glyph("\uE8B9", 16,
                            AlbumsPalette.Solid(AlbumsPalette.AlsalixBlue, 0.7))),
                    }
                };
            // The subtitle counts only the album entries that resolve against photoMap.
            list.Children.Add(Row(album.Name, AlbumText.Elements(AlbumSorting.ResolvedCount(album, photoMap)), avatar, () => Choose(id)));
        }

        // The dialog takes the theme the root content actually shows. It falls back to Default
        // when that content is not a FrameworkElement.
        dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = new TextBlock
            {
                Text = Core.Localization.Loc.T("Añadir a álbum"),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold
            },
            Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = list, MaxHeight = 420, Width = 340 },
            CloseButtonText = Core.Localization.Loc.T("Cancelar"),
            RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme
                             ?? Microsoft.UI.Xaml.ElementTheme.Default,
        };
        await AlbumActions.ShowDialogAsync(dialog);

        // A chosen album takes precedence over create. If neither is set, as after Cancel, nothing
        // happens.
        if (chosen is { } picked) AddTo(root, picked, paths);
        else if (create) await CreateAsync(root, paths);
    }

    private static void AddTo(XamlRoot root, Guid album, IReadOnlyList<string> paths)
    {
        // Add returns how many paths were really added, which can be fewer than paths.Count when
        // some are already in the album.
        int added = AlbumStore.Shared.Add(paths, album);
        Toast.Show(root, AddedMessage(added, paths.Count));
    }

    private static async Task CreateAsync(XamlRoot root, IReadOnlyList<string> paths)
    {
        // The footer telling how many elements will be added appears only when there is at least
        // one path.
        string? footer = paths.Count > 0
            ? Core.Localization.Loc.F("Se añadirán %lld elementos", paths.Count)
            : null;
        var name = await AlbumNameSheet.ShowAsync(
            root, Core.Localization.Loc.T("Nuevo álbum"), "", Core.Localization.Loc.T("Crear"), footer);
        // A null name means the sheet was dismissed, so no album is created.
        if (name is null) return;
        var album = AlbumStore.Shared.CreateAlbum(name);
        AddTo(root, album.Id, paths);
    }

    internal static string AddedMessage(int added, int requested)
    {
        // With nothing added, the message is singular or plural by request count: 1 requested
        // gives the singular, 3 requested give the plural. With 3 requested and 2 added, the count
        // shown is 2.
        if (added <= 0)
            return requested == 1 ? Core.Localization.Loc.T("Ya estaba en el álbum")
                : Core.Localization.Loc.T("Ya estaban en el álbum");
        return Core.Localization.Loc.F("%lld añadidas al álbum", added);
    }
}

/// Carga de un arrastre de fotos hacia álbumes: las rutas relativas como texto plano y en un
/// formato propio.
internal static class AlbumDragPayload
{
    /// <summary>
    /// This custom format key carries the same newline-joined text as the plain-text entry.
    /// </summary>
    public const string Format = "CaldeTo.RelPaths";

    /// La selección que se está arrastrando desde esta app.
    public static IReadOnlyList<string>? Current { get; private set; }

    /// <summary>
    /// Paths splits on the same '\n', so this output reads back into the same list.
    /// </summary>
    public static string Text(IEnumerable<string> paths) => string.Join("\n", paths);

    /// Normaliza las rutas, sin duplicados, y deja sólo las que están en la biblioteca de fotos.
    public static List<string> Paths(IEnumerable<string> strings)
    {
        var index = PhotoLibraryStore.Shared;
        // The ordinal set removes repeats while keeping first-seen order. Trim also strips the
        // '\r' of CRLF lines before normalizing.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var paths = new List<string>();
        foreach (var raw in strings)
            foreach (var line in raw.Split('\n'))
            {
                var path = DavPath.Normalize(line.Trim());
                // A line is kept only if it is non-empty after normalizing, is known to the
                // library, and is new. For example, "a.jpg\n a.jpg \nmissing.jpg" yields just the
                // normalized "a.jpg", provided only it is in the library.
                if (path.Length > 0 && index.Item(path) != null && seen.Add(path)) paths.Add(path);
            }
        return paths;
    }

    /// <summary>
    /// Setting Current marks an in-app drag. It stays set until Finished is called when the drag
    /// ends.
    /// </summary>
    public static void Fill(DataPackage data, IReadOnlyList<string> paths)
    {
        var text = Text(paths);
        data.SetText(text);
        data.SetData(Format, text);
        data.RequestedOperation = DataPackageOperation.Copy;
        Current = paths;
    }

    public static void Finished() => Current = null;

    /// <summary>
    /// During an in-app drag, the drop is accepted only if some dragged path still exists in the
    /// library. Otherwise it is accepted whenever either format is present, without reading the
    /// content.
    /// </summary>
    public static bool CanAccept(DataPackageView view)
        => Current != null
            ? Paths(Current).Count > 0   // arrastre propio
            : view.Contains(Format) || view.Contains(StandardDataFormats.Text);

    /// <summary>
    /// The custom format is tried first, then plain text. Any exception while reading is swallowed
    /// and leads to the fallback below, which yields an empty list when Current is null.
    /// </summary>
    public static async Task<List<string>> ReadAsync(DataPackageView view)
    {
        try
        {
            if (view.Contains(Format) && await view.GetDataAsync(Format) is string typed)
                return Paths(new[] { typed });
            if (view.Contains(StandardDataFormats.Text))
                return Paths(new[] { await view.GetTextAsync() });
        }
        catch { }
        // Si el paquete no trae nada legible, queda la selección del arrastre propio.
        return Paths(Current ?? new List<string>());
    }
}
