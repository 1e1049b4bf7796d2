namespace Cysator.Domain;

/// <summary>
/// Ordered view of one section: its name, the observed key/value entries,
/// their keys, and any standalone lines.
/// </summary>
public sealed class CysatorSectionObservation
{
    public CysatorSectionObservation(
        string name,
        IReadOnlyList<CysatorKeyValueObservation> entries,
        IReadOnlyList<string> bareLines = null)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        ArgumentNullException.ThrowIfNull(entries);
        // Entries are copied and Keys keeps their order, so Keys[i] is always Entries[i].Key.
        Entries = entries.ToArray();
        Keys = Entries.Select(e => e.Key).ToArray();
        // A null bareLines becomes an empty list, so consumers never see null.
        BareLines = (bareLines ?? Array.Empty<string>()).ToArray();
    }

    /// <summary>
    /// Standalone lines inside this section; empty when there were none.
    /// </summary>
    public IReadOnlyList<string> BareLines { get; }

    public string Name { get; }

    public IReadOnlyList<CysatorKeyValueObservation> Entries { get; }

    public IReadOnlyList<string> Keys { get; }
}
