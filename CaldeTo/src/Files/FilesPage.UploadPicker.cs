/*
 * Lets the user pick local files to upload into the open folder: a single file goes through a
 * preview dialog that can rename it, while several files are uploaded as they are.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;
using CaldeTo.Core.Infrastructure;
using Picker = Microsoft.Windows.Storage.Pickers.FileOpenPicker;

namespace CaldeTo.Views.Files;

public sealed partial class FilesPage
{
    // ------------------------------------------------------------------ uploads

    private async void PickUploadAsync()
    {
        if (App.Current.MainWindow is not { } window)
        {
            return;
        }
        var picker = new Picker(window.AppWindow.Id)
        {
            ViewMode = PickerViewMode.List,
        };
        picker.FileTypeFilter.Add("*");
        // Read before the await, so the upload targets the folder open when the picker appeared.
        var rel = CurrentRel;
        List<string> picked;
        try
        {
            // Picked entries without a path are dropped.
            picked = (await picker.PickMultipleFilesAsync())
                .Select(r => r.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
        }
        catch (Exception error)
        {
            Log.Write("Archivos", "selector de ficheros: " + error);
            return;
        }
        if (picked.Count == 0)
        {
            return;
        }
        if (picked.Count == 1)
        {
            var renamed = await UploadPreviewDialog.ShowAsync(XamlRoot, picked[0], rel);
            // A null result from the dialog uploads nothing.
            if (renamed is not null)
            {
                UploadRenamed(picked[0], renamed, rel);
            }
            return;
        }
        Upload(picked, rel);
    }
}
