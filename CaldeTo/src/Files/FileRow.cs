using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;

using Windows.UI;

namespace CaldeTo.Views.Files;

/// <summary>Un elemento de la colección (FileItem del Swift, que deriva de WebDAVItem):
/// <see cref="ObservableObject"/> para que la vista se actualice al seleccionar, al
/// llegar la miniatura o al reclasificar el elemento, como FilesViewModel nos exige.</summary>
public sealed partial class FileRow : ObservableObject
{
    // Brochas independientes de contextos XAML: en los templetes de lista/cuadrícula
    // (GridView vive fuera del árbol de los StaticResources del usercontrol) ni
    // `Binding Source={StaticResource FileNameBackground}` ni `x:Load` resuelven el
    // recurso, y la celda se queda negra.
    private static readonly SolidColorBrush Clear = new(Colors.Transparent);
    private static readonly SolidColorBrush Accent = new(Color.FromArgb(0xFF, 0x1D, 0x6D, 0xE8));
    private static readonly SolidColorBrush White = new(Colors.White);

    public DavItem Item { get; private set; }
    public FilesColumns Columns { get; }

    public FileRow(DavItem item, FilesColumns columns)
    {
        Item = item;
        Columns = columns;
    }

    public string Id => Item.RelPath;
    public string Name => Item.Name;
    public bool IsFolder => Item.IsFolder;
    public bool IsMedia => !Item.IsFolder && Item.IsMedia;
    public bool IsVideo => !Item.IsFolder && Item.IsVideo;

    public string SizeText => Item.IsFolder ? "—" : Format.Bytes(Item.Size);
    public string ModifiedText => FilesFormat.Modified(Item.Modified);
    public string KindText => FileSort.KindName(Item);
    public string ContentTypeTooltip => string.IsNullOrEmpty(Item.ContentType) ? null : Item.ContentType;

    /// <summary>Nombre con elipsis al medio cuando excede 34 caracteres.</summary>
    public string MiddleName => Name.Length <= 34 ? Name : Name[..16] + "…" + Name[^16..];

    /// <summary>Tema oscuro activo: decide el fondo de la fila seleccionada.</summary>
    public static bool DarkTheme { get; set; }

    // opacidad 55 % del icono, 85 % con la fila resaltada (TrashFileCell del Swift).
    public double SecondaryOpacity => IsSelected ? 0.85 : 0.55;

    // Fila seleccionada: blanco al 10 % sobre oscuro, negro al 10 % sobre claro.
    public Brush TileBackground => IsSelected
        ? new SolidColorBrush(DarkTheme ? Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1A, 0, 0, 0))
        : Clear;

    // chip del nombre: accent con letra blanca al seleccionar.
    public Brush NameBackground => IsSelected ? Accent : Clear;
    /// <summary>
    /// The theme brush is looked up in the application resources on every read, so it follows the
    /// current resources rather than a cached brush.
    /// </summary>
    public Brush NameForeground => IsSelected
        ? White : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]!;

    /// <summary>Refresca las propiedades dependientes de la selección sin lanzar
    /// changed genéricos (Update(Blank) de Swift): mantienen la lista escrolleada.</summary>
    public void RefreshSelectionVisuals()
    {
        // Only the properties that depend on IsSelected are raised, never a full refresh.
        OnPropertyChanged(nameof(SecondaryOpacity));
        OnPropertyChanged(nameof(TileBackground));
        OnPropertyChanged(nameof(NameBackground));
        OnPropertyChanged(nameof(NameForeground));
    }

    public void Update(DavItem item)
    {
        // A reload that delivers the same item skips the full refresh below.
        if (item == Item) return;
        var wasMedia = IsMedia;
        Item = item;
        // If the item stops or starts being media, the thumbnail flag is cleared so
        // RequestThumbnail can run again for the new content.
        if (wasMedia != IsMedia) _thumbRequested = false;
        // An empty property name tells bindings that every property changed, so all derived texts,
        // glyphs and visibilities are re-read.
        OnPropertyChanged(string.Empty);   // actualización total (Swift notifyPropChange())
    }

    #region Carpetas sincronizadas y copias de seguridad

    /// <summary>Un elemento de la raíz es copia de seguridad si su ruta es exactamente esa.</summary>
    public bool IsMacBackupRoot => Item.IsFolder && Item.RelPath == "Backup Mac";
    public bool IsPcBackupRoot => Item.IsFolder && Item.RelPath == "Backup PC";

    public Microsoft.UI.Xaml.Visibility ThumbVisibility => IsMedia ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The generic icon is hidden whenever a thumbnail, sync badge or backup badge takes its place.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility IconVisibility =>
        IsMedia || SyncSource != null || IsMacBackupRoot || IsPcBackupRoot ? Visibility.Collapsed : Visibility.Visible;
    public Microsoft.UI.Xaml.Visibility SyncVisibility => SyncSource != null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The sync badge wins over the backup badge when both could apply.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility BackupVisibility =>
        SyncSource == null && (IsMacBackupRoot || IsPcBackupRoot) ? Visibility.Visible : Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility VideoBadgeVisibility => IsVideo ? Visibility.Visible : Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility ThumbPlaceholderVisibility =>
        IsMedia && Thumbnail == null ? Visibility.Visible : Visibility.Collapsed;
    public string BackupGlyph => IsPcBackupRoot ? "\uE977" /* Monitor */ : "\uE7F8" /* MacBook */;
    public string MediaGlyph => IsVideo ? "\uE714" : "\uE91B";

    /// <summary>Texto de ayuda de la insignia de sincronización: la carpeta local de origen.</summary>
    public string SyncTooltip => SyncSource is { } src
        ? Loc.F("Se sincroniza desde «%@» de este PC", src.Name)
        : "";

    /// <summary>Icono del sistema de archivos (NSWorkspace.icon); el del «source» si
    /// el elemento mapea a una ruta local. Se resuelve bajo demanda vía notificación.</summary>
    public void EnsureIcon(double scale)
    {
        var key = SyncSource?.LocalPath ?? "";
        // The icon is rebuilt only when none exists yet or the local source path changed. The key
        // is an empty string when there is no sync source.
        if (Icon != null && _iconKey == key) return;
        _iconKey = key;
        // A synced folder shows the icon of its local path. Otherwise the icon comes from the
        // remote item.
        Icon = SyncSource?.LocalPath is { } local
            ? FileIconCache.LocalIcon(local, 18, scale)
            : FileIconCache.Icon(Item, 18, scale);
    }

    /// <summary>Icono grande para la vista «Ajustada al contenido»
    /// (NSWorkspace.shared.icon(forFileType:)).</summary>
    public void EnsureLargeIcon(double scale)
    {
        var key = SyncSource?.LocalPath ?? "";
        if (LargeIcon != null && _largeIconKey == key) return;
        _largeIconKey = key;
        LargeIcon = SyncSource?.LocalPath is { } local
            ? FileIconCache.LocalIcon(local, 72, scale)
            : FileIconCache.Icon(Item, 84, scale);
    }
    private string _iconKey, _largeIconKey;

    #endregion

    #region Thumbnails of image files

    public void RequestThumbnail(WebDavClient client)
    {
        // Each row asks at most once until Update clears the flag. Non-media rows and a null
        // client do nothing.
        if (!IsMedia || _thumbRequested || client is null) return;
        // The flag is set before the async work starts, so repeated calls while loading do not
        // start a second download.
        _thumbRequested = true;
        // A thumbnail already in memory is assigned synchronously, avoiding a placeholder flash.
        if (ThumbnailService.Shared.CachedInMemory(Item.RelPath, 256, true) is { Image: ImageSource cached })
        {
            Thumbnail = cached;
            return;
        }
        // The task is discarded on purpose. A failed or empty result simply leaves the placeholder
        // visible.
        _ = LoadAsync();

        async Task LoadAsync()
        {
            // This captures the RelPath at call time, through Item, after the await has resumed.
            // If Update swapped the item meanwhile, the thumbnail belongs to whatever Item was
            // read here.
            var decoded = await ThumbnailService.Shared.ThumbnailAsync(client, Item.RelPath, 256, true);
            if (decoded?.Image is ImageSource source)
                UiThread.Run(() => Thumbnail = source);
        }
    }

    private bool _thumbRequested;
    #endregion

    // Campos sueltos: las propiedades observables del MVVM los generan.
    [ObservableProperty] private bool _isSelected;
    /// <summary>Icono pequeño del elemento (ver <see cref="EnsureIcon"/>).</summary>
    [ObservableProperty] private ImageSource _icon;
    [ObservableProperty] private ImageSource _largeIcon;
    /// <summary>Miniatura de las imágenes y vídeos.</summary>
    [ObservableProperty] private ImageSource _thumbnail;
    [ObservableProperty] private SyncFolderInfo _syncSource;
    [ObservableProperty] private bool _isDropTarget;

    partial void OnIsSelectedChanged(bool value)
    {
        // Setter mínimo (Swift: isSelected.didSet { Update(Blank); onSelectChange })
        RefreshSelectionVisuals();
    }

    /// <summary>
    /// The placeholder depends on Thumbnail being null, so it must be re-evaluated on every
    /// assignment.
    /// </summary>
    partial void OnThumbnailChanged(ImageSource value) => OnPropertyChanged(nameof(ThumbPlaceholderVisibility));

    /// <summary>Al cambiar el origen local se refrescan el icono, la insignia de
    /// sincronización y los sellos de copia de seguridad de la raíz.</summary>
    partial void OnSyncSourceChanged(SyncFolderInfo value)
    {
        // IconVisibility, SyncVisibility, BackupVisibility and SyncTooltip all read SyncSource and
        // have no change notification of their own.
        OnPropertyChanged(nameof(IconVisibility));
        OnPropertyChanged(nameof(SyncVisibility));
        OnPropertyChanged(nameof(BackupVisibility));
        OnPropertyChanged(nameof(SyncTooltip));
    }
}
