/*
 * Builds the General settings tab with a language picker and a launch-at-login toggle, each placed
 * by its SettingsRegistry order. Picking a language calls AppLanguage.Apply and then offers a
 * restart, waiting until the drop-down closes if it is still open. Appeared reloads both controls
 * from current state, with _syncing set so those writes are not handled as user choices.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Página General: idioma, inicio con el sistema.
/// </summary>
internal sealed class GeneralSettingsTab : SettingsTabPage
{
    private ToggleSwitch? _launchAtLogin;
    private ComboBox? _language;
    /// <summary>
    /// True only while Appeared sets control values, so the SelectionChanged handler skips those
    /// programmatic changes.
    /// </summary>
    private bool _syncing;

    public GeneralSettingsTab(SettingsWindow window) : base(window, "general") { }

    protected override IEnumerable<(int Order, Func<UIElement> Build)> OwnSections()
        =>
        [
            (SettingsRegistry.Order.GeneralLanguage, BuildLanguage),   // idioma
            (SettingsRegistry.Order.GeneralStartup, BuildStartup),     // inicio con el sistema
        ];

    private UIElement BuildLanguage()
    {
        var combo = new ComboBox { MinWidth = 150, FontSize = 13 };
        foreach (var lang in AppLanguage.All)
            combo.Items.Add(new ComboBoxItem { Content = AppLanguage.DisplayName(lang), Tag = lang });
        // If the current language is not in AppLanguage.All, IndexOf returns -1 and no item is
        // shown selected.
        combo.SelectedIndex = Array.IndexOf(AppLanguage.All, AppLanguage.Current);
        AutomationProperties.SetName(combo, Loc.T("Idioma"));   // sin label visual
        // Con la lista abierta se pregunta al cerrarla: si no, el diálogo nacería
        // debajo del desplegable.
        bool askPending = false;
        combo.SelectionChanged += (_, _) =>
        {
            // Skips the change during syncing or when the selected item has no string tag.
            if (_syncing || combo.SelectedItem is not ComboBoxItem { Tag: string l }) return;
            AppLanguage.Apply(l);
            if (combo.IsDropDownOpen)
            {
                askPending = true;
                return;
            }
            Ask();
        };
        combo.DropDownClosed += (_, _) => { if (askPending) Ask(); };
        _language = combo;
        return SettingsForm.Section(null,
            [SettingsForm.Row(Loc.T("Idioma"), null, combo)],
            SettingsForm.Footer(Loc.T("El cambio de idioma se aplica al reiniciar CaldeTo."), null));

        async void Ask()
        {
            // The flag is cleared before awaiting, so a later DropDownClosed does not repeat the
            // question.
            askPending = false;
            // Without a XamlRoot the combo is not in a visual tree yet, so no restart question is
            // shown.
            if (combo.XamlRoot is { } root)
                await AppLanguage.AskRestartAsync(root, Window.Theme);
        }
    }

    private UIElement BuildStartup()
    {
        var row = SettingsForm.ToggleRow(Loc.T("Abrir CaldeTo al iniciar sesión"),
            Loc.T("Para que este PC se siga guardando aunque no abras la app (queda en el área de notificación)."),
            LaunchAtLogin.IsEnabled, LaunchAtLogin.SetEnabled, out var toggle);
        _launchAtLogin = toggle;
        return SettingsForm.Section(null, row);
    }

    public override void Appeared()
    {
        _syncing = true;
        // The toggle is set only when its state differs from LaunchAtLogin.IsEnabled.
        if (_launchAtLogin is not null && _launchAtLogin.IsOn != LaunchAtLogin.IsEnabled)
            _launchAtLogin.IsOn = LaunchAtLogin.IsEnabled;
        if (_language is not null)
            _language.SelectedIndex = Array.IndexOf(AppLanguage.All, AppLanguage.Current);
        _syncing = false;
    }
}
