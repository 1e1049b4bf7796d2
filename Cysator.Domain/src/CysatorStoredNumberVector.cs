/*
 * Turns a stored tab field into one stored number field per slot and derives a single status for
 * the whole vector. FromRaw reads the tab, sizes the slot array from the segment count and the
 * expected slot count, and fills each slot through the tab's NumberAt. It then hands the result to
 * the constructor, which computes Status with Combine. WithWhitespaceSplit re-enters FromRaw for a
 * single space-separated value.
 */
namespace Cysator.Domain;

/// <summary>
/// Read-only fold of a stored tab field into typed number fields, one per
/// segment (padded to the expected slot count), with a combined status.
/// </summary>
public sealed class CysatorStoredNumberVector
{
    public CysatorStoredNumberVector(
        CysatorStoredTabField tab,
        IReadOnlyList<CysatorStoredNumberField> numbers)
    {
        ArgumentNullException.ThrowIfNull(tab);
        ArgumentNullException.ThrowIfNull(numbers);
        Tab = tab;
        Numbers = numbers.ToArray();
        // Passing 0 as the expected count means a short tab never forces Partial.
        Status = Combine(tab, Numbers, expectedSlotCount: 0);
    }

    /// <summary>
    /// Variant with an expected slot count: a present tab with fewer segments
    /// than expected is Partial.
    /// </summary>
    public CysatorStoredNumberVector(
        CysatorStoredTabField tab,
        IReadOnlyList<CysatorStoredNumberField> numbers,
        int expectedSlotCount)
    {
        ArgumentNullException.ThrowIfNull(tab);
        ArgumentNullException.ThrowIfNull(numbers);
        if (expectedSlotCount < 0)
            throw new ArgumentOutOfRangeException(nameof(expectedSlotCount));
        Tab = tab;
        Numbers = numbers.ToArray();
        Status = Combine(tab, Numbers, expectedSlotCount);
    }

    public CysatorStoredTabField Tab { get; }

    public IReadOnlyList<CysatorStoredNumberField> Numbers { get; }

    public CysatorStoredParseStatus Status { get; }

    public static CysatorStoredNumberVector FromRaw(
        string raw,
        bool keyPresent,
        int expectedSlots)
    {
        return FromRaw(raw, keyPresent, expectedSlots, false);
    }

    public static CysatorStoredNumberVector FromRaw(
        string raw,
        bool keyPresent,
        int expectedSlots,
        bool splitOnWhitespace)
    {
        if (expectedSlots < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSlots));
        }

        var tab = CysatorStoredTabField.FromRaw(raw, keyPresent, splitOnWhitespace);
        // Missing and empty tabs get no number slots at all; Combine then copies the tab's status.
        if (tab.Status == CysatorStoredParseStatus.Missing)
        {
            return new CysatorStoredNumberVector(
                tab,
                Array.Empty<CysatorStoredNumberField>(),
                expectedSlots);
        }

        if (tab.Status == CysatorStoredParseStatus.Empty)
        {
            return new CysatorStoredNumberVector(
                tab,
                Array.Empty<CysatorStoredNumberField>(),
                expectedSlots);
        }

        // With expectedSlots 3 and two segments there are three slots, the last one lying beyond
        // the segments. With expectedSlots 0 the segment count alone decides.
        var slotCount = expectedSlots == 0
            ? tab.Segments.Count
            : Math.Max(expectedSlots, tab.Segments.Count);
        var numbers = new CysatorStoredNumberField[slotCount];
        for (var i = 0; i < slotCount; i++)
        {
            numbers[i] = tab.NumberAt(i);
        }

        return new CysatorStoredNumberVector(tab, numbers, expectedSlots);
    }

    /// <summary>
    /// When the stored tab is a single segment without TAB but with spaces,
    /// re-reads it split on whitespace; otherwise returns this vector.
    /// </summary>
    public CysatorStoredNumberVector WithWhitespaceSplit(int expectedSlots = 3)
    {
        // A vector that already has several segments is kept as it is.
        if (Tab.Segments.Count > 1)
        {
            return this;
        }

        var raw = Tab.Raw;
        if (string.IsNullOrEmpty(raw)
            || raw.IndexOf('\t') >= 0
            || raw.IndexOf(' ') < 0)
        {
            return this;
        }

        // Presence is carried over, but the slot count comes from the parameter and not from the
        // count used to build this vector.
        return FromRaw(raw, Tab.KeyPresent, expectedSlots, splitOnWhitespace: true);
    }

    private static CysatorStoredParseStatus Combine(
        CysatorStoredTabField tab,
        IReadOnlyList<CysatorStoredNumberField> numbers,
        int expectedSlotCount)
    {
        if (tab.Status == CysatorStoredParseStatus.Missing)
        {
            return CysatorStoredParseStatus.Missing;
        }

        if (tab.Status == CysatorStoredParseStatus.Empty)
        {
            return CysatorStoredParseStatus.Empty;
        }

        // Missing and Empty slots are neutral: they neither count as parsed nor hold back Parsed,
        // so slots Parsed, Empty and Parsed over three segments give Parsed.
        var parsed = 0;
        var nonNeutral = 0;
        foreach (var number in numbers)
        {
            if (number.Status is not (CysatorStoredParseStatus.Missing or CysatorStoredParseStatus.Empty))
            {
                nonNeutral++;
                if (number.Status == CysatorStoredParseStatus.Parsed)
                    parsed++;
            }
        }

        var wantMoreThanTab = expectedSlotCount > 0 && tab.Segments.Count < expectedSlotCount;

        // With no non-neutral slot, any Empty slot makes the vector Empty. Otherwise, as with no
        // slots at all, the result is Partial when the tab is short of the expected count and
        // Unparsed when it is not.
        if (nonNeutral == 0)
        {
            var anyEmpty = numbers.Any(number => number.Status == CysatorStoredParseStatus.Empty);
            var allNeutral = numbers.All(number =>
                number.Status is CysatorStoredParseStatus.Missing
                    or CysatorStoredParseStatus.Empty);
            if (anyEmpty && allNeutral)
            {
                return CysatorStoredParseStatus.Empty;
            }

            return wantMoreThanTab
                ? CysatorStoredParseStatus.Partial
                : CysatorStoredParseStatus.Unparsed;
        }

        // Every non-neutral slot parsed and enough segments gives Parsed. One Parsed and one
        // Unparsed slot give Partial, and so does a short tab even when every slot parsed.
        if (parsed == nonNeutral && parsed > 0 && !wantMoreThanTab)
        {
            return CysatorStoredParseStatus.Parsed;
        }

        if (parsed > 0 || wantMoreThanTab)
        {
            return CysatorStoredParseStatus.Partial;
        }

        // Reached only when at least one slot is Unparsed, none is parsed, and the tab is not
        // short.
        return CysatorStoredParseStatus.Unparsed;
    }
}
