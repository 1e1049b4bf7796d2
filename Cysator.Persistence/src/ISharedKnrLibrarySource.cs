using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>
/// Persistence boundary for the team-curated shared KNR libraries.
/// This interface is meant for implementations (test, mock backend).
/// </summary>
public interface ISharedKnrLibrarySource
{
    /// <summary>
    /// Lists the published libraries; a library's entries are fetched separately through
    /// FetchEntries by its id.
    /// </summary>
    SharedKnrFetchResult<IReadOnlyList<SharedKnrLibraryInfo>> ListPublished();

    SharedKnrFetchResult<IReadOnlyList<SharedKnrEntry>> FetchEntries(string libraryId);
}
