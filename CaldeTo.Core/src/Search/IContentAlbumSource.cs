using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaldeTo.Core.Search
{
    /// <summary>
    /// Source of the facts and stored labels behind content-based albums, keyed by photo
    /// identifier.
    /// </summary>
    public interface IContentAlbumSource
    {
        // Facts for every photo that has been read, by identifier. Empty
        // before the first read.
        Task<Dictionary<string, PhotoFacts>> FactsAsync();

        // Every stored label on any of the given photos at or above the
        // confidence, one row per photo and label.
        Task<List<LabelHit>> LabelHitsAsync(IReadOnlySet<string> identifiers, float minConfidence);
    }
}
