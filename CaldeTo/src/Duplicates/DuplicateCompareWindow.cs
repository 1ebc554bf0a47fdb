using Microsoft.UI.Xaml;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Duplicates;

// ═══════════════════════════════════════════════════════════════════════════
//  DuplicateCompareWindow — a group, one cell per file
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>
/// A modal window over its owner that compares the files of one duplicate
/// group, so the user can pick which file to keep.
/// </summary>
internal sealed class DuplicateCompareWindow : ModalWindow
{
    public DuplicateCompareWindow(Window owner, DuplicateGroupVM group, HashSet<string> selection,
        Action? onChange = null)
        : base(owner, Loc.T("Comparar"), width: 1000, height: 860, minWidth: 760, minHeight: 640)
    {
        // A null callback becomes a no-op so the view can invoke it without checking.
        var view = new CompareView(this, group, selection, onChange ?? (() => { }));
        Content = view;
        // Whenever the window is activated again, focus goes back to the view.
        Activated += (_, e) =>
        {
            // Activated also fires on deactivation; refocusing only on activation keeps keyboard
            // handling in the view when the user returns to this window.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                view.Focus(FocusState.Programmatic);
            }
        };
    }
}
