/*
 * Builds labels for position sections by walking the sections in order. Each element section sets
 * the current heading, and each later position section's index maps to that heading. Positions
 * that appear before any element section get no entry. A heading is built from the first valid
 * "id" and "na" entries of the element section.
 */
namespace Cysator.Domain;

/// <summary>
/// Maps each position section to a heading built from the element section that precedes it.
/// </summary>
public static class ElementGroupLabel
{
    public static IReadOnlyDictionary<int, string> Map(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var labels = new Dictionary<int, string>();
        string? currentHeading = null;
        for (var i = 0; i < observation.Sections.Count; i++)
        {
            var section = observation.Sections[i];
            if (IsElement(section.Name))
            {
                // A later element section replaces the heading for every position that follows it.
                currentHeading = Heading(section);
            }
            else if (currentHeading is not null && IsPozycja(section.Name))
            {
                // The key is the section's index in observation.Sections, not an id.
                labels[i] = currentHeading;
            }
        }

        return labels;
    }

    public static string Heading(CysatorSectionObservation section)
    {
        ArgumentNullException.ThrowIfNull(section);
        string? id = null;
        string? name = null;
        foreach (var entry in section.Entries)
        {
            // An invalid first id leaves id null, so a later "id" entry is still tried, and the
            // same holds for names.
            if (entry.Key == "id" && id is null)
            {
                id = ShortId(entry.RawValue);
            }
            else if (entry.Key == "na" && name is null)
            {
                name = ShortName(entry.RawValue);
            }
        }

        // For example, id "B-12" with name "Ściany" gives "Element B-12 — Ściany". A missing part
        // drops out of the label, and a section with neither part gives just "Element".
        if (id is null && name is null)
        {
            return "Element";
        }

        if (id is null)
        {
            return "Element — " + name;
        }

        if (name is null)
        {
            return "Element " + id;
        }

        return "Element " + id + " — " + name;
    }

    private static bool IsElement(string name) => CysatorSectionNames.IsElement(name);

    private static bool IsPozycja(string name) => CysatorSectionNames.IsPozycja(name);

    private static string? ShortId(string raw)
    {
        var trimmed = raw.Trim();
        // After trimming, an id must have 1 to 12 characters, all ASCII letters, digits or
        // hyphens.
        if (trimmed.Length is < 1 or > 12
            || !trimmed.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
        {
            return null;
        }

        return trimmed;
    }

    private static string? ShortName(string raw)
    {
        // Only the text before the first tab is used, and it is cut to 80 characters.
        var name = raw.Split('\t')[0].Trim();
        if (name.Length == 0)
        {
            return null;
        }

        if (name.Length > 80)
        {
            name = name.Substring(0, 80);
        }

        return name;
    }
}
