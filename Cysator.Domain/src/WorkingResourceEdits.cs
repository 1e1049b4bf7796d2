namespace Cysator.Domain;

/// <summary>
/// V1 resource-grid edit set. Keys are absolute ZESTAWIENIE section indices,
/// not independent grid ordinals. Unchanged and empty effective cells are not
/// stored.
/// </summary>
public sealed class WorkingResourceEdits
{
    public IDictionary<int, string> ZestPrices { get; } = new Dictionary<int, string>();

    public IDictionary<int, string> Norms { get; } = new Dictionary<int, string>();

    public bool Any => ZestPrices.Count > 0 || Norms.Count > 0;

    public static void Set(
        IDictionary<int, string> target,
        int sectionIndex,
        string? text,
        string sourceText)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Trimmed text is what gets stored and compared, so "  12 " and "12" are the same edit.
        var effective = (text ?? string.Empty).Trim();
        // Clearing a cell or setting it back to the source text removes the key, so Any is true
        // only for real differences.
        if (effective.Length == 0 ||
            string.Equals(effective, (sourceText ?? string.Empty).Trim(), StringComparison.Ordinal))
        {
            target.Remove(sectionIndex);
            return;
        }

        target[sectionIndex] = effective;
    }
}
