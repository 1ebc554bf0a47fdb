using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Shows content dialogs one after another: WinUI allows a single open dialog per XamlRoot, and a
/// second ShowAsync while one is open throws.
/// </summary>
public static class DialogQueue
{
    private static readonly SemaphoreSlim Turn = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        await Turn.WaitAsync();
        try { return await dialog.ShowAsync(); }
        finally { Turn.Release(); }
    }
}
