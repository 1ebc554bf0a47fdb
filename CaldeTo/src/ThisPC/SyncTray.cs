/*
 * Builds the tray flyout panels and the Settings sections for syncing this PC, all reading from
 * the shared SyncCenter. LiveSyncPanel subscribes to SyncCenter and TransferQueue change events
 * while it is loaded. It merges bursts of changes into one Refresh queued on the UI dispatcher,
 * and unsubscribes when unloaded. SyncTraySection and SyncTrayActivity implement that Refresh: the
 * first rebuilds its per-source rows only when the set of enabled sources changes, and otherwise
 * updates bars and glyphs in place. SyncSettings builds Settings rows whose toggles write straight
 * back to SyncCenter or to app settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Sync;
using CaldeTo.Core.Transfers;
using Windows.UI;

namespace CaldeTo.Views.ThisPC
{
    /// <summary>Stretches its single child across the available width.</summary>
    public sealed class FillWidth : Panel
    {
        /// <summary>
        /// Measure and Arrange both read Children[0], so the panel relies on this constructor
        /// having added its one child.
        /// </summary>
        public FillWidth(UIElement child) { Children.Add(child); }
        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
        {
            var child = Children[0];
            child.Measure(available);
            // A panel cannot report an infinite size, so under unbounded width (for example inside
            // a horizontal StackPanel) it falls back to the child's own width. Otherwise it claims
            // all of it: with 300 available and a 120-wide child it reports 300.
            return new(double.IsInfinity(available.Width) ? child.DesiredSize.Width : available.Width,
                child.DesiredSize.Height);
        }
        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            // Arranging the child at the origin with the full final size is what stretches it
            // across the width.
            Children[0].Arrange(new(0, 0, finalSize.Width, finalSize.Height));
            return finalSize;
        }
    }

    /// <summary>Takes care of changes through itself.</summary>
    public abstract class LiveSyncPanel : StackPanel
    {
        /// <summary>
        /// True while a Refresh is waiting on the dispatcher, so further change events before it
        /// runs add nothing.
        /// </summary>
        private bool _queued;
        protected SyncCenter Sync => SyncCenter.Shared;

        protected LiveSyncPanel()
        {
            // Subscribing on Loaded and refreshing at once makes the panel show the current state
            // without waiting for a change event.
            Loaded += (_, _) =>
            {
                SyncUi.UseTheme(this);
                Sync.PropertyChanged += OnChanged;
                TransferQueue.Shared.PropertyChanged += OnChanged;
                Refresh();
            };
            // Unsubscribing on Unloaded stops the shared singletons from holding a detached panel
            // through their event lists and refreshing it.
            Unloaded += (_, _) =>
            {
                Sync.PropertyChanged -= OnChanged;
                TransferQueue.Shared.PropertyChanged -= OnChanged;
            };
        }
        private void OnChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the first change of a burst queues work. The queued Refresh reads the latest
            // state anyway, so dropping the rest loses nothing.
            if (_queued) return;    // progress can change many times at once
            _queued = true;
            // The flag is cleared before Refresh runs, so a change raised during Refresh queues
            // another pass instead of being ignored.
            DispatcherQueue.TryEnqueue(() => { _queued = false; Refresh(); });
        }
        protected abstract void Refresh();
    }

    /// <summary>The tray flyout — "the own drive" as one panel.</summary>
    public sealed class SyncTraySection : LiveSyncPanel
    {
        /// <summary>
        /// The field initializer calls TrackColor, which also sets SyncUi.Dark before the track
        /// colour is computed.
        /// </summary>
        private readonly SyncRing _ring = new(4, 13, TrackColor(),
            SyncUi.AccentColor, SyncUi.AccentColor) { Width = 36, Height = 36 };
        private readonly TextBlock _line = SyncUi.Text("", 11, null, SyncUi.Secondary,
            trimming: TextTrimming.CharacterEllipsis);
        private readonly StackPanel _rows = new() { Spacing = 8 };
        private readonly Button _pause = new() { FontSize = 12, Padding = new(10, 3, 10, 4) };
        private readonly Button _syncNow = new() { FontSize = 12, Padding = new(10, 3, 10, 4) };
        /// <summary>
        /// Signature of the enabled sources the rows were last built for. It starts empty, so the
        /// first refresh with any enabled source builds rows.
        /// </summary>
        private string _rowsKey = "";
        /// <summary>
        /// Maps each source id to the bar and glyph of its row, so later refreshes update them
        /// without rebuilding the grid.
        /// </summary>
        private readonly Dictionary<Guid, (ProgressBar Bar, StatusGlyph Glyph)> _rowParts = new();

        public SyncTraySection()
        {
            Spacing = 10;
            Padding = new(14);

            var head = new Grid { ColumnSpacing = 12 };
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            head.Children.Add(_ring);
            var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(SyncUi.Text(PcFolders.ComputerName, 14, FontWeights.SemiBold,
                trimming: TextTrimming.CharacterEllipsis));
            titles.Children.Add(_line);
            Grid.SetColumn(titles, 1);
            head.Children.Add(titles);
            // Clicking the header selects This PC in the sidebar and brings up the main window.
            var headButton = new PlainButton { Content = head };
            headButton.Click += (_, _) =>
            {
                Core.Account.AppNavigator.Shared.Selection = Core.Account.SidebarItem.ThisPC;
                App.Current.ShowMainWindow();
            };
            Children.Add(headButton);
            Children.Add(_rows);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            _pause.Click += (_, _) => Sync.Paused = !Sync.Paused;
            _syncNow.Content = Core.Localization.Loc.T("Sincronizar ahora");
            _syncNow.Click += (_, _) => Sync.SyncNow();
            actions.Children.Add(_pause);
            actions.Children.Add(_syncNow);
            Children.Add(actions);
        }

        protected override void Refresh()
        {
            var o = Sync.Overall;
            var anySources = Sync.Sources.Count > 0;
            // The fraction is Done/Total, or 1 when Total is 0; for example, 3 of 12 gives 0.25.
            // The ring animates and uses the first glyph only while items are pending and sync is
            // not paused. It takes the second glyph when paused and the third otherwise.
            _ring.Update(o.Total > 0 ? (double)o.Done / o.Total : 1, o.Pending > 0 && !Sync.Paused,
                o.Pending > 0 && !Sync.Paused ? "\uE74A"
                : Sync.Paused ? "\uE769" : "\uE73E");
            _ring.CenterBrush = Sync.Paused ? SyncUi.Secondary : SyncUi.Accent;
            _line.Text = StatusLine(o);
            _pause.Content = Sync.Paused
                ? Core.Localization.Loc.T("Reanudar") : Core.Localization.Loc.T("Pausar");
            // Both buttons depend on any source existing, enabled or not, whereas the rows below
            // list only enabled sources.
            _pause.IsEnabled = anySources;
            _syncNow.IsEnabled = anySources;

            var enabled = Sync.Sources.Where(s => s.Enabled).ToList();
            // The key joins id and name of each enabled source in order, for example
            // "idAName|idBName". Renaming, enabling, disabling or reordering a source changes it
            // and forces a rebuild.
            var key = string.Join("|", enabled.Select(s => s.Id.ToString() + s.Name));
            if (key != _rowsKey)
            {
                _rowsKey = key;
                // Clearing the rows and the dictionary together keeps every dictionary entry
                // pointing at a row that is actually shown.
                _rows.Children.Clear();
                _rowParts.Clear();
                foreach (var source in enabled)
                {
                    var row = new Grid { ColumnSpacing = 8 };
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    row.Children.Add(new SourceIcon(source, 18));
                    var name = SyncUi.Text(source.Name, 13,
                        trimming: TextTrimming.CharacterEllipsis);
                    name.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(name, 1);
                    row.Children.Add(name);
                    var bar = new ProgressBar
                    {
                        Width = 60, Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(bar, 2);
                    row.Children.Add(bar);
                    var glyph = new StatusGlyph();
                    Grid.SetColumn(glyph, 3);
                    row.Children.Add(glyph);
                    _rows.Children.Add(row);
                    _rowParts[source.Id] = (bar, glyph);
                }
            }
            // This loop runs on every refresh, rebuild or not, and is the cheap path for progress
            // updates.
            foreach (var source in enabled)
            {
                // Skips any source without a built row.
                if (!_rowParts.TryGetValue(source.Id, out var parts)) continue;
                var status = Sync.Status(source.Id);
                // The bar shows only while that source has pending items. Its Value is the status
                // fraction, on the same 0–1 range as the bar's Maximum.
                parts.Bar.Visibility = status.Pending > 0 ? Visibility.Visible : Visibility.Collapsed;
                parts.Bar.Value = status.Fraction;
                parts.Glyph.Update(status);
            }
            _rows.Visibility = enabled.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private static Color TrackColor()
        {
            // Sets the shared dark-mode flag from the app's requested theme as a side effect, so
            // PrimaryColor yields the matching tone.
            SyncUi.Dark = Application.Current.RequestedTheme == ApplicationTheme.Dark;
            return SyncUi.PrimaryColor(0.10);
        }

        /// <summary>
        /// The checks run in priority order: no sources, paused, a waiting reason, pending uploads,
        /// active transfers, comparing, and finally all synced.
        /// </summary>
        private string StatusLine(SyncOverall o)
        {
            if (Sync.Sources.Count == 0)
                return Core.Localization.Loc.T("Elige qué quieres guardar de este PC");
            if (Sync.Paused)
                return Core.Localization.Loc.T("Sincronización en pausa");
            if (o.Pending > 0 && Sync.WaitingReason is { } reason) return reason;
            if (o.Pending > 0)
                return Core.Localization.Loc.F("Subiendo %lld de %lld…",
                    Math.Min(o.Done + 1, o.Total), o.Total);
            var active = TransferQueue.Shared.ActiveCount;
            if (active > 0)
                return Core.Localization.Loc.F("Transfiriendo %lld archivos…", active);
            if (o.Active)
                return Core.Localization.Loc.T("Comparando con tu nube…");
            return Core.Localization.Loc.T("Todo sincronizado");
        }
    }

    /// <summary>The latest sync activity, up to four entries.</summary>
    public sealed class SyncTrayActivity : LiveSyncPanel
    {
        /// <summary>
        /// The list instance last rendered, compared by reference to skip rebuilding when
        /// SyncCenter returns the same list.
        /// </summary>
        private IReadOnlyList<SyncActivity> _shown;
        public SyncTrayActivity()
        {
            Spacing = 4;
            Padding = new(14, 10, 14, 10);
            // Setting visibility here keeps an empty panel collapsed before its first Refresh
            // after Loaded.
            Visibility = SyncCenter.Shared.Activity.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }
        protected override void Refresh()
        {
            var items = Sync.Activity;
            Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Visibility is updated first so it tracks the count even when the same list instance
            // is returned and the rows are kept.
            if (items == _shown) return;
            _shown = items;
            Children.Clear();
            Children.Add(SyncUi.Text(Core.Localization.Loc.T("Actividad reciente"), 11,
                FontWeights.SemiBold, SyncUi.Secondary, trimming: TextTrimming.CharacterEllipsis));
            // At most four entries are listed under the heading.
            foreach (var item in items.Take(4))
            {
                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.Children.Add(SyncUi.Middle(item.Text, 11, null, null));
                var date = SyncUi.Text(SyncUi.ShortTime(item.Date), 10,
                    brush: SyncUi.Tertiary, trimming: TextTrimming.CharacterEllipsis);
                date.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(date, 1);
                row.Children.Add(date);
                Children.Add(row);
            }
        }
    }

    /// <summary>The sections of the Settings screen that belong to the own drive.</summary>
    public static class SyncSettings
    {
        public static UIElement Uploads()
        {
            var sync = SyncCenter.Shared;
            // An unset setting reads as null and falls back to false, so JPEG starts selected.
            bool keepHEIC = Core.Infrastructure.AppSettings.GetBool("keepOriginalHEIC") ?? false;
            var heic = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = Core.Localization.Loc.T("HEIC (original)"),
                IsChecked = keepHEIC,
                CornerRadius = new CornerRadius(6, 0, 0, 6)
            };
            var jpeg = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = Core.Localization.Loc.T("JPEG (convertir)"),
                IsChecked = !keepHEIC,
                CornerRadius = new CornerRadius(0, 6, 6, 0)
            };
            // The two toggle buttons act as one segmented control. Each click stores the choice
            // and forces both states, so clicking the already checked button does not leave
            // neither checked.
            heic.Click += (_, _) =>
            {
                Core.Infrastructure.AppSettings.Set("keepOriginalHEIC", true);
                heic.IsChecked = true; jpeg.IsChecked = false;
            };
            jpeg.Click += (_, _) =>
            {
                Core.Infrastructure.AppSettings.Set("keepOriginalHEIC", false);
                jpeg.IsChecked = true; heic.IsChecked = false;
            };
            var segs = new StackPanel { Orientation = Orientation.Horizontal };
            segs.Children.Add(heic);
            segs.Children.Add(jpeg);
            ToolTipService.SetToolTip(segs, Core.Localization.Loc.T(
                "HEIC (original): sube tal cual.  JPEG (convertir): convierte a JPEG al subir."));
            var photoFormat = Views.Settings.SettingsForm.Row(
                Core.Localization.Loc.T("Formato de fotos al subir"), null, segs, null);
            var photos = sync.PhotosSource;
            // Treated as off when no photos source exists yet.
            bool photosOn = photos != null && photos.Enabled;
            var autoUpload = Views.Settings.SettingsForm.ToggleRow(
                Core.Localization.Loc.T("Subida automática"),
                Core.Localization.Loc.T("Se sube a tu Galería como desde el iPhone. " +
                    "Lo que tu iPhone ya subió no se repite."),
                photosOn,
                on =>
                {
                    // Turning on starts enabling the photos source without awaiting it. Turning
                    // off stores a copy of the current source with Enabled false.
                    if (on) _ = sync.EnablePhotosAsync();
                    else
                    {
                        var p = sync.PhotosSource;
                        if (p != null) sync.Update(p with { Enabled = false });
                    }
                    // Returns the requested state unchanged to ToggleRow.
                    return on;
                });
            return Views.Settings.SettingsForm.Section(
                Core.Localization.Loc.T("Subidas"),
                new UIElement[] { photoFormat, autoUpload },
                footer: Views.Settings.SettingsForm.Footer(Core.Localization.Loc.T(
                    "HEIC (original): sube tal cual.  JPEG (convertir): convierte a JPEG al subir."))
            );
        }

        public static UIElement ThisPC()
        {
            var sync = SyncCenter.Shared;
            // Each toggle writes its new state straight to the matching SyncCenter property.
            var pause = Views.Settings.SettingsForm.ToggleRow(
                Core.Localization.Loc.T("Pausar sincronización automática"), null,
                sync.Paused, on => sync.Paused = on);
            var onMeteredNetworks = Views.Settings.SettingsForm.ToggleRow(
                Core.Localization.Loc.T("Esperar en redes con datos limitados"),
                Core.Localization.Loc.T("Por ejemplo, una conexión de uso medido o la " +
                    "del móvil compartida."),
                sync.PauseOnLimitedNetworks, on => sync.PauseOnLimitedNetworks = on);
            var lowPower = Views.Settings.SettingsForm.ToggleRow(
                Core.Localization.Loc.T("Esperar con el ahorro de energía activado"),
                Core.Localization.Loc.T("Para no gastar batería cuando el PC la está ahorrando."),
                sync.PauseInLowPowerMode, on => sync.PauseInLowPowerMode = on);
            // Only the number of folder sources is shown, formatted with the invariant culture.
            var sources = Views.Settings.SettingsForm.ValueRow(
                Core.Localization.Loc.T("Carpetas sincronizadas"),
                sync.FolderSources.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var footer = Views.Settings.SettingsForm.Footer(
                Core.Localization.Loc.T("Mientras sube, el PC no entra en suspensión por " +
                    "inactividad."), "\uE708");
            return Views.Settings.SettingsForm.Section(
                Core.Localization.Loc.T("Este PC"),
                new UIElement[] { pause, onMeteredNetworks, lowPower, sources },
                footer: footer);
        }
    }
}
