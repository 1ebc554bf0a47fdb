using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Protect;
using CaldeTo.Views.MenuBar;
using CaldeTo.Views.Settings;

namespace CaldeTo.Views.Protect;

/// <summary>Lo que hacen igual la ficha de Protect y la tarjeta de la bandeja.</summary>
internal static class ProtectActions
{
    /// <summary>
    /// Apaga Protect. Con una ventana (<paramref name="root"/>) se pide confirmación antes si apagar
    /// deja algo al descubierto: la nube que solo acepta conexiones por Protect, o todo el tráfico.
    /// </summary>
    public static async Task TurnOffAsync(XamlRoot? root)
    {
        var shield = ProtectShield.Shared;
        if (shield is null) return;
        if (root is not null && (AccountSession.StoredRequiresVpn == true || shield.DisplayTraffic == ShieldTraffic.FullTraffic))
        {
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = Loc.T("¿Desactivar Protect?"),
                Content = AccountSession.StoredRequiresVpn == true
                    ? Loc.T("Tu Nextcloud solo acepta conexiones a través de Protect: no podrás ver tus fotos y archivos.")
                    : Loc.T("Tu tráfico dejará de ir cifrado y se verá tu IP real."),
                PrimaryButtonText = Loc.T("Desactivar"),
                CloseButtonText = Loc.T("Cancelar"),
                DefaultButton = ContentDialogButton.Close,
            };
            if (await DialogQueue.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        }
        await shield.TurnOffAsync();
    }

    /// <summary>Abre la ventana principal en la ficha de Protect y cierra el panel de la bandeja.</summary>
    public static void OpenScreen()
    {
        AppNavigator.Shared.Selection = SidebarItem.Protect;
        App.Current.ShowMainWindow();
        TrayPanel.Hide();
    }
}
