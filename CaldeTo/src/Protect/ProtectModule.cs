using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Protect;
using CaldeTo.Views.MenuBar;
using CaldeTo.Views.Protect;

namespace CaldeTo.Areas;

/// <summary>Protect en la app: el escudo, el puck del panel lateral y la tarjeta de la bandeja.</summary>
public static class ProtectModule
{
    public static void Register()
    {
        // Antes de la sesión y de cualquier vista: las dos leen ProtectShield.Shared.
        var shield = ProtectShield.Initialize();
        ProtectSidebar.Attach(shield);
        // La tarjeta de Protect va arriba del todo en la bandeja.
        TrayPanelRegistry.Register(0, () => new ProtectTraySection());
        // Se registra al arrancar, antes de crear la ventana principal: el tema se engancha en cuanto
        // la ventana ya tiene su contenido.
        UiThread.Post(ProtectSidebar.HookTheme);
    }
}
