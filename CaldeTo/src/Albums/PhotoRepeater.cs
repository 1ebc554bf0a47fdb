using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using CaldeTo.Core.Albums;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Cuadrícula de fotos sobre <see cref="ItemsRepeater"/>: virtualiza y reutiliza celdas de verdad, de modo
/// que diez mil fotos cuestan lo mismo que veinte.
/// </summary>
internal sealed class PhotoRepeater
{
    public ItemsRepeater View { get; }
    public UniformGridLayout Layout { get; }

    public Action<DavItem>? Clicked { get; set; }
    public Action<DavItem>? DoubleClicked { get; set; }
    public Action<DavItem, System.Collections.Generic.IList<MenuFlyoutItemBase>>? FillMenu { get; set; }

    /// <summary>Qué rutas hay que viajar al arrastrar ese elemento (si está seleccionado, todas las seleccionadas).</summary>
    public Func<DavItem, IReadOnlyList<string>>? DragPaths { get; set; }

    public Func<DavItem, bool> IsSelected { get; set; } = _ => false;

    /// <summary>Distintivo que sigue al cursor al arrastrar.</summary>
    public AlbumDragPreview? Preview { get; set; }

    private readonly HashSet<AlbumPhotoCell> _realized = new();
    private IReadOnlyList<DavItem> _items = Array.Empty<DavItem>();

    public PhotoRepeater(double minItem, double spacing, double corner = 0)
    {
        Layout = new UniformGridLayout
        {
            MinItemWidth = minItem,
            MinItemHeight = minItem,
            MinColumnSpacing = spacing,
            MinRowSpacing = spacing,
            ItemsStretch = UniformGridLayoutItemsStretch.Fill,
        };
        View = new ItemsRepeater
        {
            Layout = Layout,
            // Cada celda viaja con su propio DataTemplate: sobre uno compartido, las animaciones registradas sobre el
            // Visual de una celda reciclada pueden acabar aplicándose a otro elemento, y la celda se queda sin opacidad.
            ItemTemplate = new CellFactory(() => CreateCell(corner)),
        };
        View.ElementPrepared += (_, e) =>
        {
            // An index beyond _items is skipped. ItemsSource is a separate copy, so the two lists
            // can be briefly out of step while SetItems runs.
            if (e.Element is not AlbumPhotoCell cell || e.Index >= _items.Count) return;
            var item = _items[e.Index];
            cell.Bind(item, IsSelected(item), AlbumStore.Shared.IsFavorite(item.RelPath));
            // Only prepared cells are tracked, so the Refresh methods touch realized cells alone
            // and cost scales with what is on screen.
            _realized.Add(cell);
        };
        View.ElementClearing += (_, e) =>
        {
            if (e.Element is AlbumPhotoCell cell) _realized.Remove(cell);
        };
    }

    public IReadOnlyList<DavItem> Items => _items;

    public void SetItems(IReadOnlyList<DavItem> items)
    {
        _items = items;
        // The repeater gets a copy of the list, so later changes to the caller's list do not reach
        // the view unless SetItems is called again.
        View.ItemsSource = items.ToList();
    }

    /// <summary>Refresca la marca de selección de las celdas ya construidas, sin volver a enlazarlas.</summary>
    public void RefreshSelection()
    {
        foreach (var cell in _realized)
            if (cell.Item is { } item) cell.SetSelected(IsSelected(item));
    }

    public void RefreshFavorites()
    {
        foreach (var cell in _realized)
            if (cell.Item is { } item) cell.SetFavorite(AlbumStore.Shared.IsFavorite(item.RelPath));
    }

    /// <summary>
    /// Estado de Ctrl y Mayúsculas leído directamente del teclado.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    /// <summary>
    /// The high bit of GetKeyState means the key is held down right now. This reads the physical
    /// key state rather than an event's modifiers.
    /// </summary>
    public static bool CtrlDown => (GetKeyState(0x11) & 0x8000) != 0;
    public static bool ShiftDown => (GetKeyState(0x10) & 0x8000) != 0;

    private AlbumPhotoCell CreateCell(double corner)
    {
        var cell = new AlbumPhotoCell { Corner = corner };
        cell.Tapped += (_, e) =>
        {
            // Marking the event handled keeps taps on cells from also reaching the containers
            // behind them.
            e.Handled = true;
            if (cell.Item is { } item) Clicked?.Invoke(item);
        };
        cell.DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            if (cell.Item is { } item) DoubleClicked?.Invoke(item);
        };

        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            // The menu is rebuilt on every opening, so its entries match the item bound to the
            // recycled cell at that moment.
            menu.Items.Clear();
            if (cell.Item is { } item) FillMenu?.Invoke(item, menu.Items);
        };
        cell.ContextFlyout = menu;

        cell.CanDrag = true;
        cell.DragStarting += async (_, e) =>
        {
            // The drag is cancelled when the cell is unbound or no path provider is set, so no
            // empty payload is ever offered.
            if (cell.Item is not { } item || DragPaths is null) { e.Cancel = true; return; }
            var paths = DragPaths(item);
            AlbumDragPayload.Fill(e.Data, paths);
            // The preview is awaited after the data is filled, so the payload is already in place
            // even if the preview takes time.
            if (Preview is not null) await Preview.ApplyAsync(e, item, paths.Count);
        };
        cell.DropCompleted += (_, _) => AlbumDragPayload.Finished();
        return cell;
    }
}
