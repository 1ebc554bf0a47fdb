/*
 * Builds the main window's sidebar and content frame, keeping the sidebar in step with the shared
 * account session, navigator, sidebar registry and transfer queue. Subscriptions are attached in
 * OnLoaded and removed in OnUnloaded, and each handler pushes fresh values into the matching
 * controls. Selection runs both ways: a user click writes the navigator's Selection, and the
 * navigator's change notification calls ApplySelection, which highlights the matching item and
 * loads the page into the frame. Sync sources from the registry are rebuilt as menu items placed
 * directly after the This PC item whenever that collection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Transfers;
using CaldeTo.Shell;
using CaldeTo.Views.Albums;
using CaldeTo.Views.Files;
using CaldeTo.Views.Gallery;
using CaldeTo.Views.Home;
using CaldeTo.Views.Protect;
using CaldeTo.Views.Search;
using CaldeTo.Views.Settings;
using CaldeTo.Views.ThisPC;
using CaldeTo.Views.Transfers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace CaldeTo.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Paired with Control to open settings through the accelerator registered in the constructor.
    /// </summary>
    private const VirtualKey CommaKey = (VirtualKey)188;

    /// <summary>
    /// Shared instances captured once when the page is constructed, so every handler below reads
    /// the same objects it subscribed to.
    /// </summary>
    private readonly AccountSession _session = App.Current.Session;
    private readonly AppNavigator _nav = AppNavigator.Shared;
    private readonly SidebarRegistry _registry = SidebarRegistry.Shared;

    private readonly NavigationViewItem _home;
    private readonly NavigationViewItem _gallery;
    private readonly NavigationViewItem _protect;
    private readonly NavigationViewItem _albums;
    private readonly NavigationViewItem _files;
    private readonly NavigationViewItem _thisPC;
    private readonly NavigationViewItem _transfers;
    private readonly NavigationViewItemHeader _thisPCHeader;

    private readonly InfoBadge _transfersBadge = new();
    private readonly FontIcon _protectIcon = new() { Glyph = "\uEA18" };
    /// <summary>
    /// Menu items for sync sources, keyed by source id; RebuildSources clears it and fills it
    /// again, and ApplySelection and OnSourceChanged look items up here.
    /// </summary>
    private readonly Dictionary<Guid, NavigationViewItem> _sourceItems = new();

    /// <summary>
    /// Set only while ApplySelection changes Nav.SelectedItem, so OnSelectionChanged does not write
    /// that change back to the navigator.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// The item last loaded into the frame; Navigate returns early when asked for it again.
    /// </summary>
    private SidebarItem? _shown;
    /// <summary>
    /// Non-null only while the pulse animation is running; StartPulse checks it so a second call
    /// does not start another storyboard.
    /// </summary>
    private Storyboard? _pulse;

    public MainPage()
    {
        InitializeComponent();

        _home = Item("Inicio", "\uE80F", SidebarItem.Home);
        _gallery = Item("Galería", "\uE8B9", SidebarItem.Gallery);
        // Built by hand rather than with Item because its icon is the shared _protectIcon field,
        // which UpdateRegistry restyles later.
        _protect = new NavigationViewItem { Content = "Protect", Icon = _protectIcon, Tag = SidebarItem.Protect };
        _albums = Item("Álbumes", "\uE8F1", SidebarItem.Albums);
        _files = Item("Archivos", "\uE8B7", SidebarItem.Files);
        _thisPCHeader = new NavigationViewItemHeader { Content = Loc.T("Este PC") };
        // No Content is set here; UpdateRegistry fills it with the registry's title and status.
        _thisPC = new NavigationViewItem { Icon = new FontIcon { Glyph = "\uE7F8" }, Tag = SidebarItem.ThisPC };
        _transfers = Item("Transferencias", "\uE8CB", SidebarItem.Transfers);
        _transfers.InfoBadge = _transfersBadge;

        // The order of these adds is the sidebar order; RebuildSources inserts sync sources right
        // after _thisPC, so they appear between This PC and Transfers.
        Nav.MenuItems.Add(_home);
        Nav.MenuItems.Add(_gallery);
        Nav.MenuItems.Add(_protect);
        Nav.MenuItems.Add(_albums);
        Nav.MenuItems.Add(_files);
        Nav.MenuItems.Add(_thisPCHeader);
        Nav.MenuItems.Add(_thisPC);
        Nav.MenuItems.Add(_transfers);

        var settings = new KeyboardAccelerator { Key = CommaKey, Modifiers = VirtualKeyModifiers.Control };
        settings.Invoked += OnSettingsAccelerator;
        KeyboardAccelerators.Add(settings);

        SetupThisPCDrop();

        // Subscribing in Loaded and removing in Unloaded keeps the long-lived shared objects from
        // holding references to this page after it leaves the tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ActualThemeChanged += (_, _) => UpdateLogo();
    }

    private static NavigationViewItem Item(string key, string glyph, SidebarItem tag) =>
        new() { Content = Loc.T(key), Icon = new FontIcon { Glyph = glyph }, Tag = tag };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _session.PropertyChanged += OnSessionChanged;
        _nav.PropertyChanged += OnNavigatorChanged;
        _registry.PropertyChanged += OnRegistryChanged;
        _registry.SyncSources.CollectionChanged += OnSourcesChanged;
        TransferQueue.Shared.PropertyChanged += OnTransfersChanged;

        // The change events only report later changes, so current values are pulled once here;
        // ApplySelection runs last so that source items already exist when the selection is a sync
        // source.
        UpdateLogo();
        UpdateQuota();
        UpdateRegistry();
        RebuildSources();
        UpdateTransfersBadge();
        ApplySelection(_nav.Selection);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _session.PropertyChanged -= OnSessionChanged;
        _nav.PropertyChanged -= OnNavigatorChanged;
        _registry.PropertyChanged -= OnRegistryChanged;
        _registry.SyncSources.CollectionChanged -= OnSourcesChanged;
        TransferQueue.Shared.PropertyChanged -= OnTransfersChanged;
        // Also removes the per-source handlers that RebuildSources attached to each source.
        foreach (var source in _registry.SyncSources)
            source.PropertyChanged -= OnSourceChanged;
    }

    private void UpdateLogo()
    {
        var dark = ActualTheme == ElementTheme.Dark;
        LogoLight.Visibility = dark ? Visibility.Collapsed : Visibility.Visible;
        LogoDark.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Account ----

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e) => UpdateQuota();

    private void UpdateQuota()
    {
        var used = _session.QuotaUsed;
        var available = _session.QuotaAvailable;
        // The total is kept at least 1 so the division cannot be by zero: used 3 and available 1
        // give 0.75, while used 0 and available 0 give 0; Math.Min keeps the bar at or below 1.
        var total = Math.Max(used + available, 1L);
        QuotaBar.Value = Math.Min((double)used / total, 1d);
        QuotaText.Text = Loc.F("%@ de %@", Format.Bytes(used), Format.Bytes(used + available));
        UserText.Text = MiddleTruncate(_session.Username, 28);
        ToolTipService.SetToolTip(AccountButton, _session.Username);
    }

    private static string MiddleTruncate(string s, int max)
    {
        if (s.Length <= max) return s;
        // For max 28 and a 40-character name, head is 13 and tail is 14, and with the ellipsis the
        // result is exactly 28 characters.
        var head = (max - 1) / 2;
        var tail = max - 1 - head;
        return s[..head] + "…" + s[^tail..];
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => SettingsWindow.ShowSingleton();

    private async void OnLogoutClick(object sender, RoutedEventArgs e) => await _session.LogoutAsync();

    private void OnSettingsAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marks the key press as handled so it is not processed further.
        args.Handled = true;
        SettingsWindow.ShowSingleton();
    }

    // ---- Search ----

    private void OnSearchClick(object sender, RoutedEventArgs e) => _nav.ShowSearch = true;

    private void OnSearchAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Unlike OnSearchClick, the keyboard path opens search only when the session is logged in.
        if (_session.IsLoggedIn) _nav.ShowSearch = true;
    }

    // ---- Navigation ----

    private void OnNavigatorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppNavigator.Selection))
        {
            ApplySelection(_nav.Selection);
            return;
        }
        // ShowSearch works as a one-shot request: it is reset to false and the search is then
        // shown; any notification caused by the reset carries false and is ignored here.
        if (e.PropertyName == nameof(AppNavigator.ShowSearch) && _nav.ShowSearch)
        {
            _nav.ShowSearch = false;
            GlobalSearch.Show(XamlRoot);
        }
    }

    private void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Ignores the change caused by ApplySelection itself.
        if (_syncingSelection) return;
        // Only items tagged with a SidebarItem change the selection; anything else is ignored.
        if (args.SelectedItem is NavigationViewItem { Tag: SidebarItem item })
            _nav.Selection = item;
    }

    private void ApplySelection(SidebarItem item)
    {
        // A sync source with no item in _sourceItems, for example before the sources are rebuilt,
        // falls back to highlighting This PC; any other section highlights Transfers.
        var target = item.Section switch
        {
            SidebarSection.Home => _home,
            SidebarSection.Gallery => _gallery,
            SidebarSection.Protect => _protect,
            SidebarSection.Albums => _albums,
            SidebarSection.Files => _files,
            SidebarSection.ThisPC => _thisPC,
            SidebarSection.SyncSource => _sourceItems.GetValueOrDefault(item.SourceId) ?? _thisPC,
            _ => _transfers,
        };
        _syncingSelection = true;
        Nav.SelectedItem = target;
        _syncingSelection = false;
        Navigate(item);
    }

    private void Navigate(SidebarItem item)
    {
        // Stops the frame from reloading when the same selection is applied again, as
        // RebuildSources does after a rebuild.
        if (_shown == item) return;
        _shown = item;

        var page = item.Section switch
        {
            SidebarSection.Home => typeof(HomePage),
            SidebarSection.Gallery => typeof(GalleryPage),
            SidebarSection.Protect => typeof(ProtectPage),
            SidebarSection.Albums => typeof(AlbumsPage),
            SidebarSection.Files => typeof(FilesPage),
            SidebarSection.ThisPC or SidebarSection.SyncSource => typeof(ThisPCPage),
            _ => typeof(TransfersPage),
        };
        // Sync sources reuse ThisPCPage and pass their source id as the navigation parameter; This
        // PC itself passes null.
        object? parameter = item.Section == SidebarSection.SyncSource ? item.SourceId : null;
        ContentFrame.Navigate(page, parameter, new SuppressNavigationTransitionInfo());
    }

    // ---- Registry (This PC / Protect) ----

    private void OnRegistryChanged(object? sender, PropertyChangedEventArgs e) => UpdateRegistry();

    private void UpdateRegistry()
    {
        _thisPC.Content = BuildTwoLine(_registry.ThisPCTitle, _registry.ThisPCStatus);
        _protectIcon.Glyph = _registry.ProtectGlyph;
        // When the registry gives no brush, the accent brush from the application resources is
        // used.
        _protectIcon.Foreground = _registry.ProtectBrush ?? (Brush)Application.Current.Resources["AlsalixAccentBrush"];
        // Resets the opacity before the pulse decision so a stopped or never-started pulse leaves
        // the icon fully visible.
        _protectIcon.Opacity = 1d;
        ToolTipService.SetToolTip(_protect, _registry.ProtectTooltip);
        if (_registry.ProtectPulsing) StartPulse();
        else StopPulse();
    }

    private void StartPulse()
    {
        if (_pulse is not null) return;
        var animation = new DoubleAnimation
        {
            From = 1,
            To = 0.35,
            Duration = TimeSpan.FromSeconds(0.8),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Animates the icon's Opacity from 1 to 0.35 and back, 0.8 s each way, so one full cycle
        // takes 1.6 s and repeats until StopPulse.
        Storyboard.SetTarget(animation, _protectIcon);
        Storyboard.SetTargetProperty(animation, "Opacity");
        _pulse = new Storyboard();
        _pulse.Children.Add(animation);
        _pulse.Begin();
    }

    private void StopPulse()
    {
        // Stopping the storyboard and then setting opacity to 1 returns the icon to full
        // visibility; clearing _pulse lets StartPulse run again.
        _pulse?.Stop();
        _pulse = null;
        _protectIcon.Opacity = 1d;
    }

    private static object BuildTwoLine(string title, string status)
    {
        // With no status the item shows just the title string instead of a two-line panel.
        if (string.IsNullOrEmpty(status)) return title;
        return new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock
                {
                    Text = status,
                    Style = (Style)Application.Current.Resources["AlsalixCaption2"],
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };
    }

    // ---- Sync sources ----

    private void OnSourcesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildSources();

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes from sources that no longer have a menu item are ignored.
        if (sender is SidebarSource source && _sourceItems.TryGetValue(source.Id, out var item))
            FillSource(item, source);
    }

    private void RebuildSources()
    {
        // Old source items are removed first, so the loop below never leaves duplicates beside the
        // new ones.
        foreach (var old in _sourceItems.Values)
            Nav.MenuItems.Remove(old);
        _sourceItems.Clear();

        // Inserting at an increasing index right after _thisPC keeps the sources in the registry's
        // order.
        var index = Nav.MenuItems.IndexOf(_thisPC) + 1;
        foreach (var source in _registry.SyncSources)
        {
            // Removing before adding means a source that survives several rebuilds stays
            // subscribed only once.
            source.PropertyChanged -= OnSourceChanged;
            source.PropertyChanged += OnSourceChanged;
            var item = new NavigationViewItem { Tag = SidebarItem.Source(source.Id) };
            FillSource(item, source);
            _sourceItems[source.Id] = item;
            Nav.MenuItems.Insert(index++, item);
        }

        // The old item instances are gone, so the current sync-source selection is applied again
        // to highlight its new item.
        if (_nav.Selection.Section == SidebarSection.SyncSource)
            ApplySelection(_nav.Selection);
    }

    private static void FillSource(NavigationViewItem item, SidebarSource s)
    {
        item.Content = BuildTwoLine(s.Title, s.Status);
        item.Icon = new FontIcon { Glyph = s.Glyph };
        // Sources with no actions get no context menu assigned here.
        if (s.ContextActions.Count > 0)
        {
            var menu = new MenuFlyout();
            foreach (var (text, action) in s.ContextActions)
            {
                var entry = new MenuFlyoutItem { Text = text };
                entry.Click += (_, _) => action();
                menu.Items.Add(entry);
            }
            item.ContextFlyout = menu;
        }
    }

    private void SetupThisPCDrop()
    {
        // Both the This PC header and its item accept folder drops.
        foreach (UIElement target in new UIElement[] { _thisPCHeader, _thisPC })
        {
            target.AllowDrop = true;
            target.DragOver += (_, e) =>
            {
                // Offers a Link operation only when the registry provides a drop callback and the
                // drag carries storage items.
                if (_registry.DropFoldersOnThisPC is not null
                    && e.DataView.Contains(StandardDataFormats.StorageItems))
                    e.AcceptedOperation = DataPackageOperation.Link;
            };
            target.Drop += async (_, e) =>
            {
                var drop = _registry.DropFoldersOnThisPC;
                if (drop is null || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                var items = await e.DataView.GetStorageItemsAsync();
                // Only folders are kept, and the callback is skipped when the drop contained none.
                var paths = items.OfType<StorageFolder>().Select(f => f.Path).ToList();
                if (paths.Count > 0) drop(paths);
            };
        }
    }

    // ---- Transfers badge ----

    private void OnTransfersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TransferQueue.ActiveCount))
            UpdateTransfersBadge();
    }

    private void UpdateTransfersBadge()
    {
        // The badge shows the active transfer count and is hidden when the count is zero.
        var count = TransferQueue.Shared.ActiveCount;
        _transfersBadge.Value = count;
        _transfersBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
