using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Una pestaña de la ventana de Ajustes: general, cada cuenta...
/// Se arma mezclando sus piezas propias con las registradas bajo su Id, por Order.
/// </summary>
internal abstract class SettingsTabPage
{
    private StackPanel? _form;

    /// <summary>
    /// Subclasses set their sections through OwnSections, which Build calls on first access to
    /// Form, not here.
    /// </summary>
    protected SettingsTabPage(SettingsWindow window, string id)
    {
        Window = window;
        Id = id;
    }

    public SettingsWindow Window { get; }
    public string Id { get; }

    /// <summary>Formulario de la pestaña; se construye una vez, al pedirse por primera vez.</summary>
    public StackPanel Form => _form ??= Build();

    /// <summary>¿Tiene algo que enseñar?</summary>
    public virtual bool HasContent => true;

    /// <summary>Las apartaciones propias de la pestaña: (Order, construcción).</summary>
    protected virtual IEnumerable<(int Order, Func<UIElement> Build)> OwnSections()
        => Array.Empty<(int, Func<UIElement>)>();

    private StackPanel Build()
    {
        var panel = SettingsForm.Form();
        // Sort key: Order, then own sections before registered ones, then original position, so
        // equal Orders keep a stable, predictable layout.
        var all = OwnSections()
            .Select((s, i) => (s.Order, Sub: 0, Index: i, s.Build))
            .Concat(SettingsRegistry.For(Id).Select((s, i) => (s.Order, Sub: 1, Index: i, Build: s.Build)))
            .OrderBy(s => s.Order).ThenBy(s => s.Sub).ThenBy(s => s.Index);
        foreach (var (_, _, _, build) in all)
        {
            // Each builder runs inside its own try, so one failing section is logged and skipped
            // while the rest still appear.
            try { panel.Children.Add(build()); }
            catch (Exception ex)
            {
                // Un aportador suyo que falla no tumba la pestaña entera.
                Log.Write("Settings", $"sección de «{Id}» no disponible: {ex.Message}");
            }
        }
        return panel;
    }

    /// <summary>Tira abajo el formulario; se vuelve a construir al pedirse.</summary>
    public void Invalidate() => _form = null;

    /// <summary>Al seleccionarse.</summary>
    public virtual void Appeared() { }

    /// <summary>Al dejarla.</summary>
    public virtual void Disappeared() { }
}

/// <summary>
/// Página de una cuenta concreta: sus piezas registradas bajo su Id.
/// Sin aportaciones, no hay pestaña.
/// </summary>
internal sealed class ContributedSettingsTab : SettingsTabPage
{
    public ContributedSettingsTab(SettingsWindow window, string id) : base(window, id) { }

    /// <summary>
    /// Checks the registry live, so the tab shows up or vanishes as registrations change, without
    /// building the form.
    /// </summary>
    public override bool HasContent => SettingsRegistry.For(Id).Any();
}
