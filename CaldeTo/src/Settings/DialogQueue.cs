using Microsoft.UI.Xaml.Controls;
using CaldeTo.Views.Files;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Shows content dialogs one after another through the app's one dialog gate in
/// <see cref="FilesDialogs"/>: WinUI allows a single open dialog at a time.
/// </summary>
public static class DialogQueue
{
    public static Task<ContentDialogResult> ShowAsync(ContentDialog dialog) => FilesDialogs.ShowAsync(dialog);
}
