/*
 * Shows the Files area's content dialogs through one shared gate, so a dialog requested while
 * another is open waits instead of opening alongside it. ShowErrorAsync, AskNameAsync and
 * ConfirmDestructiveAsync each build a ContentDialog and hand it to ShowAsync, which holds a
 * one-slot semaphore for as long as the dialog is shown. AskNameAsync adds live name validation
 * and an Enter shortcut that hides the dialog itself, so its outcome combines the button result
 * with a tag set on that path.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Files;

/// <summary>Diálogos del área Archivos: error, pedir un nombre
/// (crear/renombrar, con la extensión fuera de la selección) y confirmar lo
/// destructivo. Serializados: sólo un <see cref="ContentDialog"/> puede estar
/// abierto a la vez.</summary>
public static class FilesDialogs
{
    /// <summary>
    /// Static and single-slot, so it is shared by every caller in the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // Callers queue here and open their dialogs one after another.
        await Gate.WaitAsync();
        try
        {
            return await dialog.ShowAsync();
        }
        catch
        {
            // Any exception from showing becomes None, which callers read as cancelled:
            // AskNameAsync returns null and ConfirmDestructiveAsync returns false.
            return ContentDialogResult.None;
        }
        finally
        {
            // Released in finally, so a failed dialog does not block later ones.
            Gate.Release();
        }
    }

    public static Task ShowErrorAsync(XamlRoot root, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = Loc.T("Error"),
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = Loc.T("Aceptar"),
            DefaultButton = ContentDialogButton.Close,
        };
        return ShowAsync(dialog);
    }

    /// <summary>Pedir un nombre; devuelve null si se cancela. La extensión (del
    /// inicial) no entra en la selección para no cambiar el tipo por error.
    /// Valida nombre: sin "/" y no vacío; Enter confirma.</summary>
    public static async Task<string?> AskNameAsync(XamlRoot root, string title, string placeholder,
        string initial, double width, string primary)
    {
        var box = new TextBox { PlaceholderText = placeholder, Text = initial, Width = width,
            HorizontalAlignment = HorizontalAlignment.Center };

        var content = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        content.Children.Add(box);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
        };

        // Keeps the primary button in step with IsValidName on every edit.
        void validate() => dialog.IsPrimaryButtonEnabled = IsValidName(box.Text);
        box.TextChanged += (_, _) => validate();
        box.KeyDown += (_, e) =>
        {
            // Enter on an invalid name is left unhandled and does nothing here.
            if (e.Key == VirtualKey.Enter && IsValidName(box.Text))
            {
                e.Handled = true;
                // Hide makes ShowAsync return None, and the tag is what tells this path apart from
                // Cancel.
                dialog.Tag = "ok";
                dialog.Hide();
            }
        };
        dialog.Opened += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            var ext = RemotePath.Extension(initial);
            // For "foto.jpg" with extension "jpg", the selection covers 8 − 3 − 1 = 4 characters
            // ("foto"). A name no longer than its extension plus one is selected whole.
            box.Select(0, ext.Length > 0 && initial.Length > ext.Length + 1 ? initial.Length - ext.Length - 1 : initial.Length);
        };
        // Sets the initial state before showing, so an empty initial name opens with the primary
        // button disabled.
        validate();

        var result = await ShowAsync(dialog);
        return result == ContentDialogResult.Primary || dialog.Tag as string == "ok"
            ? box.Text
            : null;
    }

    public static bool IsValidName(string text)
    {
        // "   " and "a/b" are invalid, while " x " is valid because the check runs on the trimmed
        // text.
        var s = text.Trim();
        return s.Length > 0 && !s.Contains('/');
    }

    /// <summary>Confirmar lo destructivo (vaciar papelera, reemplazar algo).</summary>
    public static async Task<bool> ConfirmDestructiveAsync(XamlRoot root, string title, string action, string? message = null)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = message,
            PrimaryButtonText = action,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonStyle = DestructiveButtonStyle(),
        };
        // The default button is Close, so pressing Enter cancels and only an explicit click
        // confirms.
        return await ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>Botón con el color crítico del sistema para acciones peligrosas.</summary>
    public static Style DestructiveButtonStyle()
    {
        // Based on the default button style, so only the foreground differs.
        var style = new Style(typeof(Button))
        {
            BasedOn = (Style)Application.Current.Resources["DefaultButtonStyle"],
        };
        style.Setters.Add(new Setter(Control.ForegroundProperty,
            Application.Current.Resources["SystemFillColorCriticalBrush"]));
        return style;
    }
}
