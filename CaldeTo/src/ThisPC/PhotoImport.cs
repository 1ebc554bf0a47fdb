/*
 * Imports new photos and videos from a connected phone or camera through Windows.Media.Import into
 * an "Importado" folder under the user's photo folder, and then asks the sync center to sync.
 * Start lets only one import run at a time, runs RunAsync, and turns any failure into a log entry
 * and an error dialog. RunAsync first checks platform support and the available sources, and uses
 * ChooseSource when there is more than one. It then sets up the import session, shows a
 * cancellable progress dialog, searches for new items and imports them. Message shows simple
 * one-button dialogs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Sync;
using CaldeTo.Views.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Import;

namespace CaldeTo.Views.ThisPC;

public static class PhotoImport
{
    /// <summary>
    /// Set before the first await and cleared in finally, so a second Start call made while an
    /// import is still in progress returns at once.
    /// </summary>
    private static bool _running;

    /// <summary>
    /// Nothing awaits this async void method, so any exception from RunAsync is caught, logged and
    /// shown here.
    /// </summary>
    public static async void Start(XamlRoot root)
    {
        // A null root returns before the flag is set, so it never blocks a later import.
        if (root is null || _running) return;
        _running = true;
        try
        {
            await RunAsync(root);
        }
        catch (Exception ex)
        {
            Core.Infrastructure.Log.Write("Sync", "importar: " + ex);
            await Message(root, Loc.T("No se pudo importar"), ex.Message);
        }
        finally
        {
            _running = false;
        }
    }

    private static async Task RunAsync(XamlRoot root)
    {
        var center = Core.Sync.SyncCenter.Shared;

        if (!await PhotoImportManager.IsSupportedAsync())
        {
            await Message(root, Loc.T("Importar desde iPhone o cámara…"),
                Loc.T("Este PC no puede importar fotos de un iPhone o una cámara."));
            return;
        }

        var sources = await PhotoImportManager.FindAllSourcesAsync();
        if (sources.Count == 0)
        {
            await Message(root, Loc.T("Importar desde iPhone o cámara…"),
                Loc.T("Conecta el iPhone o la cámara con el cable y desbloquéalo (en el iPhone, toca «Permitir»)."));
            return;
        }

        // With exactly one source the picker is skipped; a null result from ChooseSource means the
        // user cancelled.
        var source = sources.Count == 1 ? sources[0] : await ChooseSource(root, sources);
        if (source is null) return;

        // Uses the first photo folder that exists on disk and falls back to the Pictures path; if
        // both are missing it returns without a message.
        var destination = center.PhotoFolders().FirstOrDefault(Directory.Exists)
            ?? CaldeTo.Core.Sync.PcFolders.PicturesPath;
        if (destination is null) return;
        var folder = Path.Combine(destination, Loc.T("Importado"));
        Directory.CreateDirectory(folder);

        var session = source.CreateImportSession();
        session.DestinationFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(folder);
        // Imported files go into subfolders named by EXIF year and month inside the destination
        // folder, and no session date is added to the folder name.
        session.SubfolderCreationMode = PhotoImportSubfolderCreationMode.CreateSubfoldersFromExifDate;
        session.SubfolderDateFormat = PhotoImportSubfolderDateFormat.YearMonth;
        session.AppendSessionDateToDestinationFolder = false;

        var progress = new ProgressBar { IsIndeterminate = true, Margin = new Thickness(0, 12, 0, 0) };
        var status = new TextBlock { Text = Loc.T("Buscando fotos nuevas…"), TextWrapping = TextWrapping.Wrap };
        var stack = new StackPanel();
        stack.Children.Add(status);
        stack.Children.Add(progress);

        // Disposed when RunAsync returns; the close-button handler below cancels it.
        using var cancel = new CancellationTokenSource();

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = source.DisplayName,
            Content = stack,
            CloseButtonText = Loc.T("Cancelar")
        };
        dialog.CloseButtonClick += (_, _) => cancel.Cancel();
        // The dialog is not awaited, so the search and the import run while it stays open.
        _ = dialog.ShowAsync();

        try
        {
            var found = await session.FindItemsAsync(PhotoImportContentTypeFilter.ImagesAndVideos,
                PhotoImportItemSelectionMode.SelectNew).AsTask(cancel.Token);
            // SelectedTotalCount is unsigned, so it is clamped to zero before being cast to int.
            var total = found.SelectedTotalCount > 0 ? (int)found.SelectedTotalCount : 0;
            if (total == 0)
            {
                // The progress dialog is hidden before Message opens, because WinUI allows only
                // one open ContentDialog at a time.
                dialog.Hide();
                await Message(root, source.DisplayName, Loc.T("No hay fotos nuevas que importar."));
                return;
            }
            status.Text = Loc.F("Importando %lld fotos y vídeos…", total);
            progress.IsIndeterminate = false;
            // ImportProgress is a fraction from 0 to 1, so a value of 0.4 fills the bar to 40%.
            progress.Maximum = 1;
            var operation = found.ImportItemsAsync();
            // Progress can be reported off the UI thread, so the bar update is posted to the UI
            // thread.
            operation.Progress = (_, p) => UiThread.Post(() => progress.Value = p.ImportProgress);
            var result = await operation.AsTask(cancel.Token);
            dialog.Hide();
            var imported = result.ImportedItems.Count;
            Toast.Show(root, Loc.F("%lld fotos y vídeos importados", imported));

            var photoSource = center.PhotosSource;
            // A sync is requested only when a photos source exists and is enabled.
            if (photoSource?.Enabled == true) center.SyncNow(photoSource.Id);
        }
        catch (OperationCanceledException)
        {
            // Cancelling closes the dialog quietly, with no message.
            dialog.Hide();
        }
        catch
        {
            // Hides the progress dialog before rethrowing, so the error dialog in Start can open.
            dialog.Hide();
            throw;
        }
    }

    private static async Task<PhotoImportSource?> ChooseSource(XamlRoot root, IReadOnlyList<PhotoImportSource> sources)
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 280 };
        foreach (var source in sources)
        {
            // Tag keeps the source, so the selected row can be mapped back to it.
            list.Items.Add(new ListViewItem { Content = source.DisplayName, Tag = source });
        }
        // The first source is preselected, so pressing Import without choosing still returns a
        // source.
        list.SelectedIndex = 0;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = Loc.T("Importar desde iPhone o cámara…"),
            Content = list,
            PrimaryButtonText = Loc.T("Importar"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        // Any result other than the Import button returns null, which RunAsync treats as a cancel.
        return result != ContentDialogResult.Primary ? null
            : (list.SelectedItem as ListViewItem)?.Tag as PhotoImportSource;
    }

    private static Task Message(XamlRoot root, string title, string text)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = text,
            CloseButtonText = Loc.T("Aceptar")
        };
        return dialog.ShowAsync().AsTask();
    }
}
