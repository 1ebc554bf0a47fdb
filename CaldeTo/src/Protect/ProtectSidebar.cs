using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Protect;
using CaldeTo.Shell;

namespace CaldeTo.Views.Protect;

/// <summary>
/// El puck Protect del panel lateral. El escudo vive en el host;
/// aquí solo se lee y se espeja:
/// <para>
/// — <b>Glifo</b>: el símbolo que corresponde al estado del escudo.
/// </para>
/// <para>
/// — <b>Teñido = realidad</b>: encendido, en transición o con la nube cortada, el puck va
/// teñido según el estado y el tema; en reposo se apaga.
/// </para>
/// </summary>
internal static class ProtectSidebar
{
    private static ProtectShield _shield;
    // Vigilamos el tema del host y repintamos al cambiarlo.
    private static FrameworkElement _themeSource;
    // El color con que va el brochazo vivo del puck; solo se reconstruye la brocha si cambia.
    private static Windows.UI.Color? _shownColor;

    /// <summary>Empieza a espejar el escudo <i>de esta ventana</i>.</summary>
    public static void Attach(ProtectShield shield)
    {
        _shield = shield;
        // Each call adds another handler on the given shield, and the handler reads the static
        // _shield, so every handler repaints the latest shield.
        shield.PropertyChanged += (_, _) => Update();
        Update();
    }

    /// <summary>
    /// Vigila el tema del <b>host</b> y reconstruye la brocha al cambiar.
    /// Idempotente — lo llama el host tras construir el <c>Content</c>.
    /// </summary>
    public static void HookTheme()
    {
        // Si el Content de la ventana es nuevo, se suelta el anterior y se engancha este.
        var cargada = (App.Current.MainWindow?.Content as FrameworkElement);
        // Returning on the same Content keeps the call idempotent and avoids subscribing the same
        // handler twice.
        if (cargada is null || cargada == _themeSource) return;
        // Unhooking the old Content keeps a discarded tree from holding this handler and firing
        // repaints.
        if (_themeSource is not null) _themeSource.ActualThemeChanged -= OnThemeChanged;
        _themeSource = cargada;
        cargada.ActualThemeChanged += OnThemeChanged;
        Update();
    }

    private static void OnThemeChanged(FrameworkElement sender, object args) => Update();

    private static void Update()
    {
        var shield = _shield;
        if (shield is null) return;
        var reg = SidebarRegistry.Shared;

        // Before HookTheme, _themeSource is null and IsDark receives null.
        var dark = ShieldAppearance.IsDark(_themeSource);
        reg.ProtectGlyph = ShieldAppearance.SidebarGlyph(shield);

        if (shield.IsOn || shield.IsTransitioning || shield.CloudCutOff)
        {
            // En TRANSICIÓN también va teñido — es conmutar, no reposo.
            var color = ShieldAppearance.Tint(shield, dark);
            // Rebuilding the brush only when the colour changes keeps the registry from seeing a
            // new brush on every shield notification; the null check rebuilds it if something else
            // cleared it.
            if (_shownColor != color || reg.ProtectBrush is null)
            {
                _shownColor = color;
                reg.ProtectBrush = new SolidColorBrush(color);
            }
        }
        else
        {
            // Clearing _shownColor makes the next tinted state build a fresh brush even if its
            // colour matches the previous one.
            _shownColor = null;
            reg.ProtectBrush = null;        // reposo: el puck se apaga
        }
        reg.ProtectTooltip = shield.Headline;
        reg.ProtectPulsing = shield.IsTransitioning;
    }
}
