using CaldeTo.Core.Account;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Areas;

/// <summary>The media viewer: it closes when the session ends, since what it shows belongs to that
/// account.</summary>
public static class ViewerModule
{
    public static void Register()
    {
        AppServices.SessionEnded += MediaViewer.Close;
    }
}
