using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Search;

/// <summary>Writes search messages to the app log under the "Search" category.</summary>
public static class SearchLog
{
    /// <summary>
    /// Every message goes under the same "Search" category.
    /// </summary>
    public static void Info(string message) => Log.Write("Search", message);
}
