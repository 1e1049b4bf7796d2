namespace Cysator.Domain;

/// <summary>
/// Reads a price-family code back out of a file <c>Pozycja</c> block. The
/// <c>pd</c> line is tab-separated; the second and third fields carry the family
/// and the code. Any other shape yields <c>null</c>: the caller must then
/// show no code at all rather than a made-up one.
/// </summary>
public static class PositionCatalogLabel
{
    /// <summary>What the position's <c>pd</c> line says, joined as shown; <c>null</c> when nothing safe is there.</summary>
    public static string? Read(string? pdRaw)
    {
        if (string.IsNullOrEmpty(pdRaw))
        {
            return null;
        }
        var fields = pdRaw.Split('\t');
        // The first field is ignored; fewer than three fields means the shape is not recognised.
        if (fields.Length < 3)
        {
            return null;
        }
        var family = Family(fields[1]);
        var code = Code(fields[2]);
        // Either part alone is still shown; only when both are unusable is there no label.
        if (family is null && code is null)
        {
            return null;
        }
        // Example: fields "x", "KNR", "2-02 0101-01" give "KNR 2-02 0101-01".
        return family is null ? code
            : code is null ? family
            : family + " " + code;
    }

    /// <summary>Section index → label for every <c>Pozycja</c> block that carries one.</summary>
    public static IReadOnlyDictionary<int, string> Map(CysatorStructuralObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var result = new Dictionary<int, string>();
        for (var index = 0; index < observation.Sections.Count; index++)
        {
            var section = observation.Sections[index];
            if (!CysatorSectionNames.IsPozycja(section.Name))
            {
                continue;
            }
            string? pdRaw = null;
            foreach (var entry in section.Entries)
            {
                // Only the first pd entry of a block is read; later ones are ignored.
                if (entry.Key == "pd")
                {
                    pdRaw = entry.RawValue;
                    break;
                }
            }
            if (Read(pdRaw) is { } label)
            {
                // Keys are indexes into Sections, so non-Pozycja sections leave gaps in the map.
                result[index] = label;
            }
        }
        return result;
    }

    /// <summary>Letters and digits only, so a caption or a symbol list can never masquerade as a family.</summary>
    private static string? Family(string raw)
    {
        var value = raw.Trim();
        // A family must start with a letter and be 2 to 12 characters, so a bare number like 12
        // can never pass as a family.
        if (value.Length is < 2 or > 12
            || !IsAsciiLetter(value[0])
            || !value.All(IsFamilyChar)
            || !value.Any(IsAsciiLetter))
        {
            return null;
        }
        return value;
    }

    private static string? Code(string raw)
    {
        var value = raw.Trim();
        // Codes allow spaces, dots and slashes but nothing else, up to 24 characters after
        // trimming.
        if (value.Length is < 1 or > 24 || !value.All(IsCodeChar))
        {
            return null;
        }
        return value;
    }

    private static bool IsFamilyChar(char c) =>
        IsAsciiLetter(c) || (c is >= '0' and <= '9') || c == '-';

    private static bool IsCodeChar(char c) =>
        IsFamilyChar(c) || c is ' ' or '.' or '/';

    private static bool IsAsciiLetter(this char c) =>
        (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z');
}
