using Microsoft.UI.Xaml;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Duplicates;

/// <summary>
/// Ventana modal de calibración de la detección de duplicados; aloja la vista de calibración
/// sobre la ventana indicada.
/// </summary>
internal sealed class DuplicateCalibrationWindow : ModalWindow
{
    public DuplicateCalibrationWindow(Window owner, Dictionary<string, DavItem> itemsByPath)
        : base(owner, Loc.T("Calibrar"), 880, 760, 760, 560)
    {
        var view = new CalibrationView(this, itemsByPath);
        Content = view;
        // Runs on every activation, not just the first. Coming back to the window focuses the view
        // again; deactivation is skipped.
        Activated += (_, e) =>
        {
            // Sin foco aparente en el primer control al abrir
            if (e.WindowActivationState != WindowActivationState.Deactivated)
                view.Focus(FocusState.Programmatic);
        };
    }
}
