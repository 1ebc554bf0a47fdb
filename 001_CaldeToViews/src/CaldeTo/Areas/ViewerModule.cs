using CaldeTo.Core.Account;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Areas;

/// <summary>The media viewer: it closes when the session ends or the account changes, since what
/// it shows belongs to that account.</summary>
public static class ViewerModule
{
    public static void Register()
    {
        AppServices.SessionEnded += MediaViewer.Close;
        AppServices.AccountChanged += MediaViewer.Close;
    }
}
