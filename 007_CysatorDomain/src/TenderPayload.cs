namespace Cysator.Domain;

/// <summary>What a downloaded tender file is: content sniffing, file-name resolution and the
/// classification of saved files.</summary>
public static class TenderPayload
{
    /// <summary>True for an OCDS procedure number used as a path leaf or bare text
    /// (<c>ocds-148610-…</c>), with or without a trailing attachment suffix.</summary>
    public static bool IsOcidLeaf(string urlOrFileName)
    {
        if (string.IsNullOrWhiteSpace(urlOrFileName))
        {
            return false;
        }

        var leaf = urlOrFileName.Trim();
        return leaf.StartsWith("ocds-", StringComparison.OrdinalIgnoreCase)
            && leaf.Length > "ocds-".Length
            && leaf.IndexOfAny(['/', '?', '#', '.']) < 0;
    }
}
