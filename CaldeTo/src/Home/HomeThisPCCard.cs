/*
 * Builds a dark-themed home card that shows sync state for the local computer: a header with the
 * computer icon and name, a plus badge or a progress ring, headline and detail text, a progress
 * bar, up to five source rows and two buttons. The card listens to the shared SyncCenter's
 * PropertyChanged only while it is loaded, and merges bursts of notifications into a single Update
 * queued on the dispatcher. Update sets the static SyncUi.Dark flag to true while Fill runs, then
 * restores it. Fill sets texts and visibility from the overall status, then calls UpdateSources.
 * UpdateSources rebuilds the source rows only when the visible set changes, but refreshes their
 * status on every call.
 */
namespace CaldeTo.Views.Home;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Sync;
using CaldeTo.Views.Common;
using CaldeTo.Views.ThisPC;
using Thickness = Microsoft.UI.Xaml.Thickness;

/// Home card for This PC.
public sealed class HomeThisPCCard : Grid
{
    /// <summary>
    /// Single source of all state shown by the card; every Fill and UpdateSources call reads it
    /// afresh rather than caching values.
    /// </summary>
    private readonly SyncCenter _sync = SyncCenter.Shared;
    private readonly Action _onSyncNow;
    private readonly Grid _ringHost;
    private readonly SyncRing _ring;
    private readonly Grid _plus;
    private readonly TextBlock _headline;
    private readonly TextBlock _detail;
    private readonly ProgressBar _progress;
    private readonly Border _sourcesBox;
    private readonly StackPanel _sourcesList;
    private readonly BrandButton _primary;
    private readonly BrandButton _open;
    /// <summary>
    /// Identity of the rendered source list. It starts empty, and any computed key differs from it
    /// because a key always contains "|" and the count, so the first UpdateSources always builds
    /// rows.
    /// </summary>
    private string _sourcesKey = "";
    /// <summary>
    /// Maps a source Id to the status text and glyph of its row, so status refreshes can skip
    /// rebuilding; it is cleared and refilled together with _sourcesList.
    /// </summary>
    private readonly Dictionary<Guid, (TextBlock Text, StatusGlyph Glyph)> _rows = new();
    /// <summary>
    /// True while an Update is waiting on the dispatcher; further change notifications are dropped
    /// until it runs.
    /// </summary>
    private bool _queued;

    public HomeThisPCCard(Action onSyncNow)
    {
        _onSyncNow = onSyncNow;
        RequestedTheme = ElementTheme.Dark;

        var root = new Grid { CornerRadius = new CornerRadius(20) };
        root.Children.Add(new BackdropHost(new BrandBackground { Glow = 0.9 }));

        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(18) };

        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Image { Width = 52, Height = 52, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        ShellImages.LoadComputerInto(icon, 52);
        var iconShadow = Shadows.UnderImage(icon, SyncUi.WithAlpha(Microsoft.UI.Colors.Black, 0.3), 8, 4);
        iconShadow.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(iconShadow);

        var name = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(new TextBlock
        {
            Text = Loc.T("Este PC"),
            FontFamily = SyncUi.Poppins("Medium"), FontSize = 12, Foreground = SyncUi.White(0.65),
        });
        name.Children.Add(new TextBlock
        {
            Text = PcFolders.ComputerName,
            FontFamily = SyncUi.Poppins("SemiBold"), FontSize = 17, Foreground = SyncUi.White(1),
            TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(name, 1);
        header.Children.Add(name);

        // _plus and _ring share the same 64×64 host; Fill makes exactly one visible, the plus when
        // there are no sources and the ring otherwise.
        _plus = new Grid { Width = 64, Height = 64 };
        _plus.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Stroke = SyncUi.White(0.18), StrokeThickness = 6,
        });
        _plus.Children.Add(new FontIcon
        {
            Glyph = "\uE710", FontSize = 22, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = SyncUi.White(0.85),
        });
        _ringHost = new Grid { Width = 64, Height = 64 };
        _ring = new SyncRing(6, 26) { Width = 64, Height = 64 };
        _ringHost.Children.Add(_plus);
        _ringHost.Children.Add(_ring);
        _ringHost.Margin = new Thickness(8, 0, 0, 0);
        _ringHost.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_ringHost, 2);
        header.Children.Add(_ringHost);

        stack.Children.Add(header);

        var headlineBlock = new StackPanel { Spacing = 4 };
        _headline = new TextBlock
        {
            FontFamily = SyncUi.Poppins("Medium"), FontSize = 15, Foreground = SyncUi.White(0.95),
            TextWrapping = TextWrapping.Wrap,
        };
        _detail = new TextBlock
        {
            FontSize = 11, Foreground = SyncUi.White(0.7), TextWrapping = TextWrapping.Wrap,
        };
        headlineBlock.Children.Add(_headline);
        headlineBlock.Children.Add(_detail);
        stack.Children.Add(headlineBlock);

        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4, Foreground = new SolidColorBrush(SyncUi.Cyan) };
        stack.Children.Add(_progress);

        _sourcesBox = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(12),
            Background = SyncUi.White(0.07),
            BorderBrush = SyncUi.White(0.1), BorderThickness = new Thickness(1),
            Child = _sourcesList = new StackPanel(),
        };
        stack.Children.Add(_sourcesBox);

        var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _primary = new BrandButton(primary: true);
        // Picks the action in the same order Fill picks the label (no sources, then paused, then
        // sync now), so the caption matches the action as long as Fill ran after the last state
        // change.
        _primary.Click += (_, _) =>
        {
            if (_sync.Sources.Count == 0) PcFolderPicker.Choose();
            else if (_sync.Paused) _sync.Paused = false;
            else _onSyncNow.Invoke();
        };
        row.Children.Add(_primary);

        _open = new BrandButton();
        _open.Set("\uE977", Loc.T("Abrir Este PC"));
        _open.Click += (_, _) => AppNavigator.Shared.Selection = SidebarItem.ThisPC;
        Grid.SetColumn(_open, 1);
        row.Children.Add(_open);

        stack.Children.Add(row);

        root.Children.Add(stack);
        Shadows.UnderRoundedRect(this, 20, SyncUi.WithAlpha(SyncUi.Night, 0.22), 14, 8);
        Children.Add(root);

        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared SyncCenter from
        // raising events into a detached card; the immediate Update picks up any changes made
        // while it was unloaded.
        Loaded += (_, _) =>
        {
            _sync.PropertyChanged += OnSyncChanged;
            Update();
        };
        Unloaded += (_, _) =>
        {
            _sync.PropertyChanged -= OnSyncChanged;
        };
    }

    /// <summary>
    /// Coalesces notifications, so five property changes raised in one burst cause one Update.
    /// _queued is reset before Update runs, so a change raised during Update queues another pass.
    /// </summary>
    private void OnSyncChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_queued) return;
        _queued = true;
        DispatcherQueue.TryEnqueue(() => { _queued = false; Update(); });
    }

    /// <summary>
    /// The finally block restores SyncUi.Dark even if Fill throws, so the forced value never leaks
    /// to other callers of the static flag.
    /// </summary>
    private void Update()
    {
        var wasDark = SyncUi.Dark;
        SyncUi.Dark = true;
        try
        {
            Fill();
        }
        finally
        {
            SyncUi.Dark = wasDark;
        }
    }

    private void Fill()
    {
        var overall = _sync.Overall;
        var withFolder = _sync.Sources.Count > 0;

        _plus.Visibility = withFolder ? Visibility.Collapsed : Visibility.Visible;
        _ring.Visibility = withFolder ? Visibility.Visible : Visibility.Collapsed;
        // Computed even when there are no sources because _progress.Value also uses it.
        var fraction = SyncUi.RingFraction(overall, withFolder);
        // The ring animates only while work is pending and sync is not paused; otherwise it is set
        // without animation.
        if (withFolder) _ring.Update(fraction, animated: overall.Pending > 0 && !_sync.Paused);

        _headline.Text = SyncUi.Headline(_sync, overall);
        var detail = SyncUi.Detail(overall);
        _detail.Text = detail ?? "";
        // A null detail collapses the line instead of leaving an empty text block that still takes
        // space.
        _detail.Visibility = detail == null ? Visibility.Collapsed : Visibility.Visible;

        // The bar appears only with pending work, a nonzero total and sync running; Total > 0
        // avoids showing a bar that has no meaningful scale.
        _progress.Visibility = overall.Pending > 0 && overall.Total > 0 && !_sync.Paused
            ? Visibility.Visible : Visibility.Collapsed;
        _progress.Value = fraction;

        if (!withFolder)
        {
            _primary.Set("\uE8F4", Loc.T("Añadir carpeta"));
        }
        else if (_sync.Paused)
        {
            _primary.Set("\uE768", Loc.T("Reanudar"));
        }
        else
        {
            _primary.Set("\uE895", Loc.T("Sincronizar ahora"));
        }

        // No tooltip when there are no sources, because the button then only adds a folder.
        ToolTipService.SetToolTip(_primary,
            !withFolder ? null : _sync.Paused ? Loc.T("Reanudar la sincronización") : Loc.T("Repasa ahora todo lo que se sincroniza"));

        UpdateSources();
    }

    private void UpdateSources()
    {
        _sourcesBox.Visibility = _sync.Sources.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        var visible = _sync.Sources.Take(5).ToList();
        // Example: visible sources with Ids A and B named X and Y, out of seven sources in total,
        // give "AX|BY|7". Adding an eighth source changes only the count, yet still triggers a
        // rebuild; renaming a visible source also changes the key.
        var key = string.Join("|", visible.Select(s => s.Id + s.Name)) + "|" + _sync.Sources.Count;
        if (key != _sourcesKey)
        {
            _sourcesKey = key;
            _sourcesList.Children.Clear();
            _rows.Clear();
            for (var i = 0; i < visible.Count; i++)
            {
                _sourcesList.Children.Add(SourceRow(visible[i]));
                // Dividers go only between rows, so n rows get n−1 dividers.
                if (i < visible.Count - 1)
                    _sourcesList.Children.Add(SyncUi.Divider(32, SyncUi.White(0.08)));
            }
            if (_sync.Sources.Count > visible.Count)
            {
                var more = new PlainButton
                {
                    Content = new TextBlock
                    {
                        Text = Loc.T("Ver todo"),
                        FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                        Foreground = SyncUi.White(0.75),
                        Margin = new Thickness(32, 6, 0, 6),
                    },
                };
                more.Click += (_, _) => AppNavigator.Shared.Selection = SidebarItem.ThisPC;
                _sourcesList.Children.Add(more);
            }
        }

        // Runs on every call, even when no rebuild happened, so status text stays current. Sources
        // missing from _rows are skipped.
        foreach (var source in visible)
        {
            if (!_rows.TryGetValue(source.Id, out var parts)) continue;
            // Disabled sources show PausedStatus instead of querying their live status.
            var st = source.Enabled ? _sync.Status(source.Id) : SyncStatus.PausedStatus;
            parts.Text.Text = st.Headline;
            parts.Glyph.Update(st, SyncUi.White(0.7));
        }
    }

    /// <summary>
    /// Builds one clickable row with four columns (icon, name, status text, glyph) and registers
    /// the status text and glyph in _rows for later refreshes.
    /// </summary>
    private UIElement SourceRow(SyncSource source)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(4, 6, 4, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new SourceIcon(source, 22));

        var title = SyncUi.Text(source.Name, 13, null, SyncUi.White(1), 1, TextTrimming.CharacterEllipsis);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        // Created empty; UpdateSources fills it with the status headline right after the rows are
        // built.
        var size = SyncUi.Text("", 11, null, SyncUi.White(0.7), 1, TextTrimming.CharacterEllipsis);
        size.VerticalAlignment = VerticalAlignment.Center;
        size.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(size, 2);
        grid.Children.Add(size);

        var glyph = new StatusGlyph();
        Grid.SetColumn(glyph, 3);
        grid.Children.Add(glyph);

        _rows[source.Id] = (size, glyph);

        var surface = new Border { CornerRadius = new CornerRadius(8), Child = grid };
        // The Id is copied to a local so the click handler keeps navigating to this source even if
        // the row outlives later rebuilds.
        var id = source.Id;
        var button = new PlainButton { Content = surface };
        // Hover shows a faint background on the inner border; leaving the row clears it.
        button.VisualChanged += b => surface.Background = b.IsHovered ? SyncUi.White(0.08) : null;
        button.Click += (_, _) => AppNavigator.Shared.Selection = SidebarItem.Source(id);
        return button;
    }
}

public static class HomeHooks
{
    /// <summary>
    /// Has an empty body, so calling it has no effect.
    /// </summary>
    public static void HomeAppeared(HomePage page)
    {
    }
}
