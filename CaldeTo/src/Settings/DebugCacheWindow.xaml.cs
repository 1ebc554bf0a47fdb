/*
 * Shows a modal tool window that lists the cache files under the CacheLocations roots and lets the
 * user delete single files or empty a whole group. Show builds the window, and Present attaches it
 * to the owner's native handle, sizes and places it, then disables the owner until the Closed
 * handler enables it again. ReloadAsync scans the three roots on a worker thread, rebuilds the
 * grouped rows and selects again the rows that were selected before. Every delete or clear action
 * ends by calling ReloadAsync again, and a generation counter drops the results of any reload that
 * a newer one has overtaken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using Windows.System;
using WinRT.Interop;

namespace CaldeTo.Views.Settings;

/// <summary>Gestión de cachés. Lista y borra a mano los ficheros bajo las raíces de
/// <see cref="CacheLocations"/>: miniaturas, originales cacheados (de los tres visores) e índices locales.</summary>
public sealed partial class DebugCacheWindow : Window
{
    /// <summary>
    /// Maximum number of entry rows per group; with 1000 entries a group shows 400 rows followed by
    /// one note row reading "… 600 más".
    /// </summary>
    private const int ShownLimit = 400;
    /// <summary>
    /// Native handle of the owner window, taken before construction so that Present can disable it
    /// and the Closed handler can enable it again and bring it to the front.
    /// </summary>
    private readonly IntPtr _owner;
    private List<CacheLocations.Entry> _thumbs = new();
    private List<CacheLocations.Entry> _originals = new();
    private List<CacheLocations.Entry> _indexes = new();
    /// <summary>
    /// Each ReloadAsync increments this counter and keeps its own copy; a reload whose copy no
    /// longer matches when its scan finishes throws away its results.
    /// </summary>
    private int _reloadGeneration;

    public static DebugCacheWindow Show(Window owner)
    {
        var window = new DebugCacheWindow(WindowNative.GetWindowHandle(owner));
        window.Present(owner);
        return window;
    }

    private DebugCacheWindow(IntPtr owner)
    {
        _owner = owner;
        InitializeComponent();
        Title = "Debug caché";
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"));
        if (AppWindow.Presenter is OverlappedPresenter p) { p.IsResizable = false; p.IsMaximizable = false; p.IsMinimizable = false; }
        SettingsWindow.ApplyTestAppearance(Root);
        // The accelerators are added to Root, so they fire wherever focus is inside the window.
        AddAccelerator(VirtualKey.R, VirtualKeyModifiers.Control, () => _ = ReloadAsync());
        AddAccelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => _ = ReloadAsync());
        AddAccelerator(VirtualKey.Escape, VirtualKeyModifiers.None, Close);
        ToolTipService.SetToolTip(ReloadButton, Loc.T("Recargar"));
        // Without this, the owner that Present disabled would stay unusable after this window
        // closes.
        Closed += (_, _) => { EnableWindow(_owner, true); SetForegroundWindow(_owner); };
        // The first load waits for Root.Loaded, so the list, the spinner and the XamlRoot are in
        // place before ReloadAsync runs.
        Root.Loaded += (_, _) => _ = ReloadAsync();
    }

    private void AddAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        // The key is marked handled so the focused control does not act on it as well.
        accelerator.Invoked += (_, e) => { e.Handled = true; action(); };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    private void Present(Window owner)
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        // GWLP_HWNDPARENT sets the owner of a top-level window, which keeps this window above the
        // owner.
        SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, _owner);
        // ResizeClient works in physical pixels, so the 556×520 design size is scaled by DPI; at
        // 144 DPI the scale is 1.5 and the client becomes 834×780.
        var scale = GetDpiForWindow(hwnd) / 96.0;
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32(
            (int)Math.Round(556 * scale), (int)Math.Round(520 * scale)));
        var ownerWindow = owner.AppWindow;
        var mine = AppWindow.Size;
        var area = DisplayArea.GetFromWindowId(ownerWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // The window is centred horizontally on the owner, and its top offset is 40 px unless the
        // owner is shorter: with an owner 500 high and this window 480 high, the offset is min(40,
        // 20) = 20.
        int x = ownerWindow.Position.X + (ownerWindow.Size.Width - mine.Width) / 2;
        int y = ownerWindow.Position.Y + Math.Min(40, Math.Max(0, ownerWindow.Size.Height - mine.Height));
        // Clamp keeps the window inside the work area; Math.Max keeps the upper bound from falling
        // below the lower one, so a window larger than the area is pinned to the left or top edge.
        x = Math.Clamp(x, area.X, Math.Max(area.X, area.X + area.Width - mine.Width));
        y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Y + area.Height - mine.Height));
        AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
        EnableWindow(_owner, false);
        Activate();
    }

    // — carga —

    private async Task ReloadAsync()
    {
        var generation = ++_reloadGeneration;
        Loading.Visibility = Visibility.Visible;
        Loading.IsActive = true;
        // The roots are read on the UI thread and captured by the worker lambda.
        var thumbsDir = CacheLocations.Thumbnails;
        var originalDirs = CacheLocations.Originals;
        var indexDirs = CacheLocations.Indexes;
        // The thumbnail root is a single directory, so it is wrapped in a collection expression
        // for Entries.
        var (thumbs, originals, indexes) = await Task.Run(() =>
            (CacheLocations.Entries([thumbsDir]), CacheLocations.Entries(originalDirs), CacheLocations.Entries(indexDirs)));
        if (generation != _reloadGeneration) return;

        // The selection is saved as paths, compared without regard to case, because the rebuilt
        // rows are new objects.
        var selected = List.SelectedItems.OfType<DebugCacheRow>()
            .Where(r => r.Entry is not null).Select(r => r.Entry!.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _thumbs = thumbs;
        _originals = originals;
        _indexes = indexes;
        var groups = new List<DebugCacheGroup>
        {
            Group($"Miniaturas ({Label(thumbsDir)})", _thumbs, "Sin archivos de miniaturas.", deletable: true),
            Group("Originales cacheados (CaldeToPreview, CaldeToViewer, CaldeToPDFEdit)", _originals,
                "Sin originales en caché.", deletable: true),
            Group("Índices (Search, geoindex.json)", _indexes, "Sin índices.", deletable: false),
        };
        var view = new CollectionViewSource { IsSourceGrouped = true, Source = groups };
        List.ItemsSource = view.View;
        // Selection is restored only in the first two groups; index rows cannot be deleted, so
        // their selection is not kept.
        foreach (var row in groups.Take(2).SelectMany(g => g).Where(r => r.Entry is not null && selected.Contains(r.Entry.Path)))
            List.SelectedItems.Add(row);
        ClearThumbsButton.IsEnabled = _thumbs.Count > 0;
        ClearOriginalsButton.IsEnabled = _originals.Count > 0;
        Loading.IsActive = false;
        Loading.Visibility = Visibility.Collapsed;
    }

    private static DebugCacheGroup Group(string title, List<CacheLocations.Entry> entries, string empty, bool deletable)
    {
        // The header counts and sums the sizes of all entries, including those beyond ShownLimit.
        var group = new DebugCacheGroup { Header = $"{title} — {entries.Count} · {Format.Bytes(entries.Sum(e => e.Size))}" };
        if (entries.Count == 0)
        {
            // An empty group gets a single note row with no Entry, so its header still appears.
            group.Add(new DebugCacheRow { Note = empty });
            return group;
        }
        int stripe = 0;
        foreach (var entry in entries.Take(ShownLimit))
            group.Add(new DebugCacheRow { Entry = entry, Deletable = deletable, Index = stripe++ });
        if (entries.Count > ShownLimit)
            group.Add(new DebugCacheRow { Note = $"… {entries.Count - ShownLimit} más", IsMore = true });
        return group;
    }

    private static string Label(string dir)
    {
        // Keeps the last three path segments: "C:\A\B\C\D\" becomes "B\C\D". A path with fewer
        // segments is kept whole.
        var parts = dir.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        return string.Join("\\", parts.Skip(Math.Max(0, parts.Length - 3)));
    }

    // — listado —

    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers are recycled, so every property is set again for each row; note rows become
        // unclickable and are skipped by Tab.
        if (args.Item is not DebugCacheRow row || args.ItemContainer is not ListViewItem container) return;
        container.IsHitTestVisible = row.IsEntry;
        container.IsTabStop = row.IsEntry;
        container.ContextFlyout = row.Entry is null ? null : Menu(row.Entry, row.Deletable);
    }

    private MenuFlyout Menu(CacheLocations.Entry entry, bool deletable)
    {
        var flyout = new MenuFlyout();
        // Only deletable groups get a delete item, so index entries offer just reveal and copy.
        if (deletable)
        {
            var delete = new MenuFlyoutItem { Text = Loc.T("Eliminar"), Style = SettingsStyles.DestructiveMenuItem };
            delete.Click += (_, _) => Delete([entry.Path]);
            flyout.Items.Add(delete);
        }
        var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en el Explorador") };
        reveal.Click += (_, _) =>
        {
            // explorer.exe with /select opens the folder with the file highlighted; a failure is
            // only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{entry.Path}\"") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("Settings", "no se pudo abrir el Explorador: " + ex.Message); }
        };
        flyout.Items.Add(reveal);
        var copy = new MenuFlyoutItem { Text = "Copiar ruta" };
        copy.Click += (_, _) =>
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(entry.Path);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        };
        flyout.Items.Add(copy);
        return flyout;
    }

    private void OnListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Delete or VirtualKey.Back)) return;
        var paths = List.SelectedItems.OfType<DebugCacheRow>()
            .Where(r => r.Deletable && r.Entry is not null).Select(r => r.Entry!.Path).ToList();
        if (paths.Count == 0) return;
        e.Handled = true;
        Delete(paths);
    }

    private void Delete(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // A failure is ignored so the remaining paths are still tried; the reload then shows
            // what is left.
            try { File.Delete(path); } catch { }
        }
        _ = ReloadAsync();
    }

    private void OnReloadClick(object sender, RoutedEventArgs e) => _ = ReloadAsync();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private async void OnClearThumbsClick(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("¿Vaciar miniaturas?", $"Se eliminarán todos los archivos de {Label(CacheLocations.Thumbnails)}.")) return;
        // Clearing goes through the shared thumbnail service; the reload starts after a fixed 400
        // ms pause.
        CaldeTo.Core.Thumbnails.ThumbnailService.Shared.ClearAll();
        await Task.Delay(400);
        await ReloadAsync();
    }

    private async void OnClearOriginalsClick(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmAsync("¿Vaciar originales?", "Se eliminarán todos los archivos de CaldeToPreview, CaldeToViewer y CaldeToPDFEdit.")) return;
        var dirs = CacheLocations.Originals;
        await Task.Run(() =>
        {
            foreach (var dir in dirs)
            {
                // Whole root directories are removed recursively on a worker thread; missing roots
                // are skipped and errors are ignored for each directory.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
                catch { }
            }
        });
        await ReloadAsync();
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // With Close as the default button, Enter cancels; the theme is copied from Root so the
        // dialog matches the window.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = title,
            Content = message,
            PrimaryButtonText = "Vaciar",
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonStyle = SettingsWindow.DestructiveButtonStyle(),
        };
        // Only the primary button confirms; any other result, including dismissal, returns false.
        return await DialogQueue.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr hwnd, bool enable);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// Index that makes SetWindowLongPtr set the owner window.
    /// </summary>
    private const int GWLP_HWNDPARENT = -8;
}
