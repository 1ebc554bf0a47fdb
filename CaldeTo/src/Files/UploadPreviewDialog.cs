using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Files;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using Windows.Storage.FileProperties;
using Windows.System;

namespace CaldeTo.Views.Files;

/// <summary>
/// Diálogo modal para subir un archivo local con nombre editable:
/// vista previa grande arriba (icono del tipo o miniatura del sistema) y datos debajo
/// (tipo, tamaño y destino), con un campo de nombre editable validado.
/// La vista previa es la miniatura del sistema, con el icono del tipo de <see cref="FileKind"/>
/// de respaldo.
/// </summary>
public static class UploadPreviewDialog
{
    /// <summary>
    /// Pregunta si subir el archivo indicado, mostrando una vista previa, su tipo, tamaño y destino.
    /// Devuelve el nombre del archivo editado por el usuario (sin espacios sobrantes), o
    /// <c>null</c> si cancela.
    /// </summary>
    public static async Task<string?> ShowAsync(XamlRoot root, string localPath, string destination)
    {
        var originalName = Path.GetFileName(localPath);
        var category = FileKind.Of(originalName);
        long size = 0;
        // If the file cannot be read (for example it was removed), the size stays 0 and the dialog
        // still opens.
        try { size = new FileInfo(localPath).Length; } catch { /* el archivo desapareció */ }

        // Vista previa: contenedor cuadrado suave; miniatura del sistema encima del icono del tipo
        var previewImage = new Image { Stretch = Stretch.Uniform };
        var fallbackIcon = new FontIcon { Glyph = FileKind.Glyph(category), FontSize = 44, Foreground = (Brush)Application.Current.Resources["AlsalixAccentBrush"] };
        // Children draw in order, so the image sits above the glyph; the glyph stays visible until
        // a thumbnail actually loads.
        var previewHost = new Grid
        {
            Width = 160, Height = 160,
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 142, 142, 147)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { fallbackIcon, previewImage }
        };
        // This runs without being awaited so the dialog opens at once. LoadPreviewAsync catches
        // its own exceptions, so none escape from this call.
        _ = LoadPreviewAsync(localPath, previewImage, fallbackIcon);

        // Datos debajo de la vista previa
        var info = new Grid { ColumnSpacing = 12, RowSpacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddInfoRow(info, 0, "Tipo", FileKind.DisplayName(category));
        AddInfoRow(info, 1, "Tamaño", Format.Bytes(size));
        AddInfoRow(info, 2, "Destino", "/" + destination);

        // Nombre editable: arranca con el nombre actual; se valida vacío y separadores de ruta
        var nameBox = new TextBox { Width = 300, PlaceholderText = Loc.T("Nombre del archivo"), Text = originalName };
        var invalid = new TextBlock
        {
            Text = Loc.T("El nombre no puede estar vacío ni contener «/»."),
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            Visibility = Visibility.Collapsed
        };
        var nameRow = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Children = { nameBox, invalid } };

        var content = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = Loc.T("Subir archivo"), FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                previewHost,
                info,
                nameRow
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = content,
            PrimaryButtonText = Loc.T("Subir"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary
        };

        // This recomputes validity on every edit, so the Upload button and the error text always
        // match the current name.
        nameBox.TextChanged += (_, _) => UpdateValidity();
        // Enter closes the dialog with Hide(), which returns None rather than Primary. Tag records
        // that the user accepted.
        nameBox.KeyDown += (_, e) =>
        {
            // Enter equivale a subir lo editado, si el nombre es válido
            if (e.Key != VirtualKey.Enter || !FilesDialogs.IsValidName(nameBox.Text)) return;
            e.Handled = true;
            dialog.Tag = "ok";
            dialog.Hide();
        };
        // Validates once before showing, so an initial name that fails validation starts with
        // Upload disabled.
        UpdateValidity();

        void UpdateValidity()
        {
            var ok = FilesDialogs.IsValidName(nameBox.Text);
            dialog.IsPrimaryButtonEnabled = ok;
            invalid.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        }

        var result = await FilesDialogs.ShowAsync(dialog);
        // Accepted via the Upload button or via Enter (Tag "ok"). Only the returned name is
        // trimmed; validation ran on the untrimmed text.
        return result == ContentDialogResult.Primary || (dialog.Tag as string) == "ok"
            ? nameBox.Text.Trim()
            : null;
    }

    private static void AddInfoRow(Grid grid, int row, string label, string value)
    {
        // Each call adds one Auto row, so callers must pass consecutive row indexes starting at 0.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelBlock = new TextBlock
        {
            Text = Loc.T(label),
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        // Long values, such as deep destination paths, are cut to one line with an ellipsis at 260
        // px.
        var valueBlock = new TextBlock { Text = value, FontSize = 13, MaxWidth = 260, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(valueBlock, row);
        Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
    }

    /// <summary>Miniatura del sistema del archivo; si falla, queda el icono del tipo de fondo.</summary>
    private static async Task LoadPreviewAsync(string path, Image image, FontIcon fallback)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            // Requests 320 px, twice the 160 px host; Stretch.Uniform scales it down to fit.
            using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 320, ThumbnailOptions.ResizeThumbnail);
            // Thumbnails that are icons rather than images are ignored, so the kind glyph stays
            // visible.
            if (thumb == null || thumb.Type != ThumbnailType.Image) return;
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(thumb);
            image.Source = bitmap;
            // The glyph is hidden only after the bitmap source is set, so a failure never leaves
            // the box empty.
            fallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { Log.Write("Archivos", "miniatura local: " + ex.Message); }
    }
}
