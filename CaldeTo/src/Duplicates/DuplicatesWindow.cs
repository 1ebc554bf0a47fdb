using Microsoft.UI.Xaml;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Duplicates;

/// <summary>A centred, self-contained window for the duplicates task — pictures and a
/// confirmation, never a list.</summary>
public sealed class DuplicatesWindow : ModalWindow
{
    /// <summary>
    /// Holds the single open window; cleared on Closed so a later Show builds a fresh one.
    /// </summary>
    private static DuplicatesWindow? _current;

    /// <summary>Opening this more than once shows the same window.</summary>
    public static void Show(IReadOnlyList<DavItem>? allItems = null)
    {
        if (_current is not null)
        {
            _current.Activate();
            return;
        }
        var window = new DuplicatesWindow(App.Current.MainWindow, allItems);
        _current = window;
        window.Closed += (_, _) => _current = null;
        window.ShowModal();
    }

    private DuplicatesWindow(Microsoft.UI.Xaml.Window? owner, IReadOnlyList<DavItem>? allItems)
        : base(owner, Loc.T("Duplicados"), 960, 740, minWidth: 720, minHeight: 520)
    {
        var view = new DuplicatesView(this, allItems);
        Content = view;
        // Focus returns to the view on each activation so keyboard handling resumes after
        // switching windows.
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) view.FocusRoot(); };
    }
}
