/*
 * Shows the Photos tile on the This PC page in one of three layouts, chosen from the sync center's
 * photos source and its status. Update is the entry point: it works out the variant, swaps Content
 * only when the variant differs from the last one, and in the active layout writes localized
 * counts into the shared SourceCardContent. The builders keep _content in step with what is on
 * screen: Active sets it, and the other two clear it so Update skips the counts. PhotoFolders
 * edits the photos source's folder list through the shared sync center, either from a folder
 * picker or by removing one path.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Sync;
using System.Linq;
using Windows.Storage.Pickers;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// One variable tile, three shapes:
/// <list type="number">
/// <item><see cref="Variant.Invite"/> — photos are not turned on: invite.</item>
/// <item><see cref="Variant.NeedsAccess"/> — it's on but the pictures folders aren't found:
///   the user picks them.</item>
/// <item><see cref="Variant.Active"/> — a real tile: counts · subtitle.</item>
/// </list>
/// </summary>
public sealed class PhotosCard : ContentControl
{
    /// <summary>
    /// None is the starting value of _variant, so the first Update always differs from it and
    /// builds content.
    /// </summary>
    private enum Variant { None, Invite, NeedsAccess, Active }

    private Variant _variant;
    /// <summary>
    /// Set only by Active() and cleared by the other builders; Update writes counts into it only
    /// when it is non-null.
    /// </summary>
    private SourceCardContent? _content;

    public PhotosCard()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    public void Update(SyncCenter sync)
    {
        var source = sync.PhotosSource;
        // With no photos source, a default SyncStatus stands in so the lines below can read Phase,
        // LibraryTotal and Counts without null checks.
        SyncStatus status = source != null ? sync.Status(source.Id) : new SyncStatus();
        // A missing or disabled source gives Invite; otherwise a NeedsAccess phase gives
        // NeedsAccess, and any other phase gives Active. For example, an enabled source in the
        // NeedsAccess phase shows the folder-picker tile.
        var variant = source is not { Enabled: true } ? Variant.Invite
                    : status.Phase.Kind == SyncPhaseKind.NeedsAccess ? Variant.NeedsAccess : Variant.Active;

        // The tile is rebuilt only when the variant changes, so repeated Update calls keep the
        // same controls, with their flyout and handlers.
        if (variant != _variant)
        {
            _variant = variant;
            Content = variant switch
            {
                Variant.Invite => Invite(),
                Variant.NeedsAccess => NeedsAccess(),
                _ => Active(),
            };
        }

        // In the active layout the counts are refreshed on every call, not only when the tile is
        // rebuilt.
        if (variant == Variant.Active && source != null && _content != null)
        {
            // Zero counts are skipped, so the subtitle can be an empty string. With 1200 library
            // items and 300 cloud files, it holds both localized parts joined by " · ".
            var details = new System.Collections.Generic.List<string>();
            if (status.LibraryTotal > 0) details.Add(Loc.F("%@ en Fotos", SyncFormat.Count(status.LibraryTotal)));
            if (status.Counts.Files > 0) details.Add(Loc.F("%@ en tu nube", SyncFormat.Count(status.Counts.Files)));
            _content.Update(source, status, Loc.T("Fotos de este PC → Galería"), string.Join(" · ", details));
        }
    }

    /// <summary>
    /// Builds the clickable active tile. A click selects this source in the sidebar, and the
    /// context menu offers importing from a device or opening the source's remote folder in Files.
    /// </summary>
    private UIElement Active()
    {
        _content = new SourceCardContent();
        var surface = HoverSurface.Card(_content);
        surface.Click += (_, _) =>
        {
            // The source is read again when the click happens rather than captured at build time,
            // so the handler uses whatever photos source exists at that moment.
            var source = SyncCenter.Shared.PhotosSource;
            if (source != null) AppNavigator.Shared.Selection = SidebarItem.Source(source.Id);
        };
        var menu = new MenuFlyout();
        var import = new MenuFlyoutItem
        {
            Text = Loc.T("Importar desde iPhone o cámara…"),
            Icon = new FontIcon { Glyph = "\uE722" },
        };
        import.Click += (_, _) => PhotoImport.Start(XamlRoot);
        var show = new MenuFlyoutItem { Text = Loc.T("Ver en Archivos") };
        show.Click += (_, _) =>
        {
            var source = SyncCenter.Shared.PhotosSource;
            if (source != null) AppNavigator.Shared.OpenFiles(source.RemoteFolder);
        };
        menu.Items.Add(import);
        menu.Items.Add(show);
        surface.ContextFlyout = menu;
        return surface;
    }

    /// <summary>Photos logo + "Fotos de este PC", the shared title row of the variable tile.</summary>
    private static Grid IconAndTitle(UIElement subtitle)
    {
        // The Auto column fits the 44-pixel icon, and the star column takes the remaining width so
        // the title can trim with an ellipsis.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new PhotosAppIcon(44));

        var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(SyncUi.Text(Loc.T("Fotos de este PC"), 14, FontWeights.SemiBold,
            maxLines: 1, trimming: TextTrimming.CharacterEllipsis));
        stack.Children.Add(subtitle);
        Grid.SetColumn(stack, 1);
        row.Children.Add(stack);
        return row;
    }

    private UIElement Invite()
    {
        // Clearing _content stops Update from writing counts into an active tile that is no longer
        // shown.
        _content = null;
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(IconAndTitle(SyncUi.Text(Loc.T("Tus carpetas de fotos (Imágenes)"), 11,
            brush: SyncUi.Secondary, maxLines: 1, trimming: TextTrimming.CharacterEllipsis)));
        body.Children.Add(SyncUi.Text(Loc.T("Se sube a tu Galería como desde el iPhone. Lo que tu iPhone ya subió no se repite."), 13,
            brush: SyncUi.Secondary, maxLines: 4, trimming: TextTrimming.CharacterEllipsis));

        var activate = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        activate.Children.Add(SyncUi.Icon("\uEB9F", 13, new SolidColorBrush(Colors.White)));
        activate.Children.Add(SyncUi.Text(Loc.T("Activar"), 13, FontWeights.SemiBold, new SolidColorBrush(Colors.White),
            maxLines: 1, trimming: TextTrimming.CharacterEllipsis));
        var button = new HoverSurface(new Border { Padding = new Thickness(0, 8, 0, 8), Child = activate }, 8,
            solid: hovered => new SolidColorBrush(hovered ? SyncUi.WithAlpha(SyncUi.AccentColor, 0.9) : SyncUi.AccentColor),
            border: _ => new SolidColorBrush(Colors.Transparent), pressedScale: 0.97f);
        // The handler awaits the sync center's enable call. The tile changes only when a later
        // Update sees the source as enabled.
        button.Click += async (_, _) => await SyncCenter.Shared.EnablePhotosAsync();
        body.Children.Add(button);

        // An accent-tinted gradient card with a 150 minimum height, the same minimum the
        // needs-access tile sets.
        return new Border
        {
            Child = body,
            Padding = new Thickness(16),
            MinHeight = 150,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = SyncUi.AccentA(0.25),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = SyncUi.WithAlpha(SyncUi.AccentColor, 0.16), Offset = 0 },
                    new GradientStop { Color = SyncUi.WithAlpha(SyncUi.PurpleColor, 0.10), Offset = 1 },
                },
            },
        };
    }

    private UIElement NeedsAccess()
    {
        _content = null;
        var body = new StackPanel { Spacing = 12 };
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        badge.Children.Add(SyncUi.Icon("\uE7BA", 11, new SolidColorBrush(SyncUi.OrangeColor)));
        badge.Children.Add(SyncUi.Text(Loc.T("No se encuentran tus carpetas de fotos"), 11,
            brush: new SolidColorBrush(SyncUi.OrangeColor), maxLines: 1, trimming: TextTrimming.CharacterEllipsis));
        body.Children.Add(IconAndTitle(badge));
        body.Children.Add(SyncUi.Text(Loc.T("Elige en qué carpeta guardas tus fotos."), 13,
            brush: SyncUi.Secondary, maxLines: 3, trimming: TextTrimming.CharacterEllipsis));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The handler passes replace: true, so the picked folders take the place of the source's
        // current list instead of being added to it.
        var choose = new Button { Content = Loc.T("Elegir carpeta…"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        // The picker is the permission — no in-between dialog saying something will happen.
        choose.Click += (_, _) => PhotoFolders.ChooseAndAdd(replace: true);
        var later = new Button { Content = Loc.T("Ahora no") };
        // Turning the source off makes the next Update choose Invite, because a disabled source
        // always maps to that variant.
        later.Click += (_, _) =>
        {
            var source = SyncCenter.Shared.PhotosSource;
            if (source != null) SyncCenter.Shared.Update(source with { Enabled = false });
        };
        row.Children.Add(choose);
        row.Children.Add(later);
        body.Children.Add(row);
        var tile = SyncUi.Card(body);
        tile.MinHeight = 150;
        return tile;
    }
}

/// <summary>
/// Picking WHICH folder(s) seed Photos in the card where they're shown.
/// </summary>
public static class PhotoFolders
{
    /// <summary>
    /// Opens the local-folder picker, starting at the Pictures folder. The picker IS the permission —
    /// no dialog says something will happen.
    /// </summary>
    public static void ChooseAndAdd(bool replace)
    {
        var sync = SyncCenter.Shared;
        var folders = SystemPicker.Choose(chooseFolders: true,
            actionText: Loc.T("Elegir"),
            subtitle: Loc.T("Elige en qué carpeta guardas tus fotos."),
            PcFolders.PicturesPath);
        // A null or empty result means the pick was cancelled, and the source is left untouched.
        if (folders == null || folders.Count == 0) return;                  // cancelled pick
        var source = sync.PhotosSource;
        if (source == null) return;
        // With replace the list starts empty; otherwise it starts from the folders the sync center
        // currently reports for the source.
        var list = replace ? new System.Collections.Generic.List<string>() : sync.PhotoFolders(source).ToList();
        // Each picked path is standardized and added only if no entry matches it under SamePath.
        // For example, existing [A] plus a pick of A and B gives [A, B].
        foreach (var path in folders.Select(PcFolders.Standardize))
            if (!list.Any(p => PcFolders.SamePath(p, path))) list.Add(path);
        // Enabled is also set to true, so choosing folders turns photos on even if the source was
        // off.
        sync.Update(source with { PhotoFolders = list, Enabled = true });
    }

    /// <summary>Removes one folder, leaving the others.</summary>
    public static void Remove(string path)
    {
        var sync = SyncCenter.Shared;
        var source = sync.PhotosSource;
        if (source == null) return;
        // Every entry that matches under SamePath is dropped. Update is called even when nothing
        // matched, and Enabled is left as it is, so removing the last folder leaves an enabled
        // source with an empty list.
        var list = sync.PhotoFolders(source).Where(p => !PcFolders.SamePath(p, path)).ToList();
        sync.Update(source with { PhotoFolders = list });
    }
}
