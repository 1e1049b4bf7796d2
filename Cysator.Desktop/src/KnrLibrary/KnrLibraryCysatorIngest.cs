using Cysator.Domain;
using Cysator.Import.Cysator;

namespace Cysator.Desktop.KnrLibrary;

/// <summary>Reads the KNR positions of one estimate file as library drafts.</summary>
public static class KnrLibraryCysatorIngest
{
    public sealed record Result(bool Succeeded, IReadOnlyList<KnrLibraryPosition> Drafts);

    /// <summary>
    /// Imports the file and extracts its positions. A file the importer cannot read (empty, ZIP,
    /// undecodable, or with unknown keys under a stopping policy) or one without any position is
    /// refused.
    /// </summary>
    public static Result TryIngest(ICysatorImporter importer, byte[] data, string fileName, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(importer);
        ArgumentNullException.ThrowIfNull(data);
        var source = importer.Import(data);
        if (source.SemanticEstimate.ImportFailed)
            return new Result(false, []);

        var drafts = KnrLibraryExtractor.Extract(source.ReadonlyEstimate, fileName, now);
        return new Result(drafts.Count > 0, drafts);
    }
}
