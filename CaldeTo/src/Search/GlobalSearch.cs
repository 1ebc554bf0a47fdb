using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;

namespace CaldeTo.Views.Search;

/// <summary>Presents the global search through the shared `SheetOverlay` chrome, so there is no
/// second implementation of the title bar, the close control, or sizing.</summary>
public static class GlobalSearch
{
    private static SheetOverlay? _current;

    public static void Show(XamlRoot root)
    {
        // A second trigger while a sheet is showing does nothing rather than stacking another.
        if (_current is not null && _current.IsOpen) return;
        var panel = new GlobalSearchPanel();
        var sheet = SheetOverlay.Show(root, panel, width: 720, height: 580,
                                      minWidth: 600, minHeight: 420,
                                      maxWidth: 1000, maxHeight: 1000);
        // The panel closes its own sheet through Dismiss, which runs the same Closed path as the
        // close control.
        panel.Dismiss = sheet.Close;
        // Clearing only when the closing sheet is still the current one stops a late Closed event
        // from an older sheet from dropping the reference to a newer one.
        sheet.Closed += () => { if (_current == sheet) _current = null; };
        _current = sheet;
    }
}
