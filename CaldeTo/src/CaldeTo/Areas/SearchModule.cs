using CaldeTo.Core.Account;
using CaldeTo.Core.Search;
using CaldeTo.Views.Search;
using CaldeTo.Views.Settings;

namespace CaldeTo.Areas;

/// <summary>Content search: its settings section, and the photo indexer running while a session is open.</summary>
public static class SearchModule
{
    public static void Register()
    {
        SettingsRegistry.Register("search", SettingsRegistry.Order.SearchContent, () => new ContentSearchSettingsSection());
        AppServices.SessionStarted += ContentIndexer.Shared.Start;
        AppServices.SessionEnded += ContentIndexer.Shared.Stop;
    }
}
