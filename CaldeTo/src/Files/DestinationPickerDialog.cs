using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Files;

/// <summary>
/// The remote folder browser behind <see cref="DestinationPicker"/>: lists the server's folders
/// from the start folder, goes in and up, and answers the folder shown when the action button is
/// pressed ("" is the root), or null when cancelled.
/// </summary>
internal sealed class DestinationPickerDialog
{
    private readonly ContentDialog _dialog;
    private readonly ListView _list = new() { Height = 320, SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
    private readonly TextBlock _where = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly Button _up = new() { Content = new FontIcon { Glyph = "\uE74A", FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
    private string _current;
    private CancellationTokenSource? _load;

    public DestinationPickerDialog(XamlRoot root, DestinationRequest request, string? startFolder)
    {
        _current = DavPath.Normalize(startFolder ?? "");
        var top = new Grid { ColumnSpacing = 8 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ToolTipService.SetToolTip(_up, Loc.T("Subir un nivel"));
        _up.Click += (_, _) => Open(DavPath.ParentOf(_current));
        Grid.SetColumn(_where, 1);
        top.Children.Add(_up);
        top.Children.Add(_where);
        var panel = new StackPanel { Spacing = 8, Width = 420 };
        if (!string.IsNullOrEmpty(request.Subtitle)) panel.Children.Add(new TextBlock { Text = request.Subtitle, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(top);
        panel.Children.Add(_list);
        panel.Children.Add(_status);
        _list.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: string rel }) Open(rel); };
        _dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = request.TitleOverride ?? request.Action.Title(),
            Content = panel,
            PrimaryButtonText = request.ButtonOverride ?? request.Action.Button(),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
        };
    }

    public async Task<string?> PickAsync()
    {
        Open(_current);
        var result = await FilesDialogs.ShowAsync(_dialog);
        _load?.Cancel();
        return result == ContentDialogResult.Primary ? _current : null;
    }

    private async void Open(string folder)
    {
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        _current = folder;
        _where.Text = "/" + folder;
        _up.IsEnabled = folder.Length > 0;
        _list.Items.Clear();
        _status.Text = Loc.T("Cargando…");
        if (AccountSession.Shared?.Client is not { } client) { _status.Text = Loc.T("Sin conexión"); return; }
        try
        {
            await NextcloudTunnel.WaitIfNeededAsync();
            var folders = (await client.ListAsync(folder, cts.Token))
                .Where(i => i.IsFolder && !(folder.Length == 0 && FilesPage.HiddenRootFolders.Contains(i.Name)))
                .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (cts.IsCancellationRequested) return;
            foreach (var item in folders)
                _list.Items.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10, Tag = item.RelPath,
                    Children = { new FontIcon { Glyph = "\uE8B7", FontSize = 16 }, new TextBlock { Text = item.Name } },
                });
            _status.Text = folders.Count == 0 ? Loc.T("No hay carpetas") : "";
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            Log.Write("Archivos", "selector de destino: " + ex.Message);
            _status.Text = TransportErrors.Describe(ex);
        }
        catch { }
    }
}
