namespace Cysator.Reporting.Stored;

using Cysator.Domain;

/// <summary>
/// Project title and object names the title page (STRONA TYTU*) carries for
/// the estimate header block. Reads only observed section entries; an absent
/// key yields an empty string.
/// </summary>
public static class StoredValueReportTitle
{
    /// <summary>
    /// Key order sets priority: FirstKey tries every entry against "na" before any entry against
    /// "t", so an earlier key wins whatever the entry order.
    /// </summary>
    private static readonly string[] TitleKeys = ["na", "t", "tyt", "tytul", "tytuł", "nazwa", "nk"];
    private static readonly string[] ObjectKeys = ["obiekt", "inw", "inwentarz", "no"];

    /// <summary>
    /// Reads the project title and object name from the title page section or
    /// any section carrying one of the key/tytuł lines; an empty string when
    /// neither is present.
    /// </summary>
    public static (string Title, string ObjectName) Read(CysatorStructuralObservation? observation)
    {
        if (observation is null)
        {
            return (string.Empty, string.Empty);
        }

        var title = FirstMatch(observation, TitleKeys, preferTitlePage: true);
        var objectName = FirstMatch(observation, ObjectKeys, preferTitlePage: false);
        return (title, objectName);
    }

    private static string FirstMatch(
        CysatorStructuralObservation observation,
        IReadOnlyList<string> keys,
        bool preferTitlePage)
    {
        foreach (var section in observation.Sections)
        {
            if (!IsTitleOrCharacteristic(section.Name))
            {
                continue;
            }

            // In the first pass the title is taken only from title-page sections; characteristic
            // sections are skipped until the second pass.
            if (preferTitlePage && !IsTitlePage(section.Name))
            {
                continue;
            }

            var found = FirstKey(section.Entries, keys);
            if (found.Length > 0)
            {
                return found;
            }
        }

        // The second pass runs only for the title; it lets a characteristic section supply it when
        // no title page has a match.
        if (preferTitlePage)
        {
            foreach (var section in observation.Sections)
            {
                if (!IsTitleOrCharacteristic(section.Name))
                {
                    continue;
                }

                var found = FirstKey(section.Entries, keys);
                if (found.Length > 0)
                {
                    return found;
                }
            }
        }

        // The preamble is the last fallback and yields empty when nothing matches.
        return FirstKey(observation.PreambleEntries, keys);
    }

    private static string FirstKey(IReadOnlyList<CysatorKeyValueObservation> entries, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            foreach (var entry in entries)
            {
                if (!entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                // An entry whose display text is empty does not count as a match, so the search
                // moves on to the next entry or key.
                var text = CysatorDisplayText.ForName(entry.RawValue);
                if (text.Length > 0)
                {
                    return text;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The shorter "STRONA TYT" prefix already covers "STRONA TYTU".
    /// </summary>
    internal static bool IsTitlePage(string name) =>
        name.StartsWith("STRONA TYT", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("STRONA TYTU", StringComparison.OrdinalIgnoreCase);

    internal static bool IsCharacteristic(string name) =>
        name.StartsWith("CHARAKTERYSTYKA", StringComparison.OrdinalIgnoreCase);

    internal static bool IsTitleOrCharacteristic(string name) =>
        IsTitlePage(name) || IsCharacteristic(name);
}
