using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Files;

/// <summary>
/// Punto de entrada de la vista previa de subida: muestra <see cref="UploadPreviewDialog"/> y,
/// si no hay diálogo, devuelve el nombre original del archivo.
/// </summary>
public static class UploadPreview
{
    /// <summary>
    /// Returns the edited, trimmed name to upload under, or null when the user cancels.
    /// </summary>
    public static Task<string?> ShowAsync(XamlRoot root, string localPath, string destination)
    {
        Task<string?>? task = null;
        ShowPartial(root, localPath, destination, ref task);
        // If no dialog task was set, the upload goes ahead under the original file name rather
        // than being cancelled.
        return task ?? Task.FromResult<string?>(Path.GetFileName(localPath));
    }

    /// <summary>
    /// The task is passed by ref so this step can leave it null.
    /// </summary>
    private static void ShowPartial(XamlRoot root, string localPath, string destination, ref Task<string?>? task)
    {
        task = UploadPreviewDialog.ShowAsync(root, localPath, destination);
    }
}
