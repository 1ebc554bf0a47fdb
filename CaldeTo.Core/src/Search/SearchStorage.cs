using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Search;

/// <summary>Directory holding the search caches.</summary>
public static class SearchStorage
{
    /// <summary>
    /// Created on first access; every read of this property makes sure the folder exists.
    /// </summary>
    public static string Directory => AppPaths.Ensure(Path.Combine(AppPaths.Support, "Search"));
}
