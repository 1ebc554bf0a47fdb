using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Settings;

/// <summary>
/// The language setting: "system" or one of the catalog's languages, stored under "language" and
/// read once at start (App.InitializeLocalization), so a change takes effect on restart.
/// </summary>
public static class AppLanguage
{
    public static string[] All { get; } = ["system", .. Loc.Supported];

    public static string Current => AppSettings.GetString("language") ?? "system";

    /// <summary>Each language by its own name, so anyone can find theirs.</summary>
    public static string DisplayName(string code) => code switch
    {
        "system" => Loc.T("Idioma del sistema"),
        "es" => "Español",
        "ca" => "Català",
        "gl" => "Galego",
        "eu" => "Euskara",
        "en" => "English",
        _ => code,
    };

    public static void Apply(string code)
    {
        AppSettings.Set("language", code);
    }

    public static async Task AskRestartAsync(XamlRoot root, ElementTheme theme)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = theme,
            Title = Loc.T("¿Reiniciar CaldeTo ahora?"),
            Content = Loc.T("El cambio de idioma se aplica al reiniciar CaldeTo."),
            PrimaryButtonText = Loc.T("Reiniciar"),
            CloseButtonText = Loc.T("Más tarde"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await Files.FilesDialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
            App.Current.Relaunch();
    }
}
