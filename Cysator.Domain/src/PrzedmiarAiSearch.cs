namespace Cysator.Domain;

/// <summary>
/// A single line picked for the supplier-quote search. The index points back at the
/// actual bill line so the picker can merge results without re-matching free text.
/// </summary>
/// <param name="LineIndex">Index into the bill lines list, so the result can be placed back.</param>
/// <param name="Name">Position name as it will be sent to the market search.</param>
/// <param name="Unit">Original unit of the line (kpl, m2, m, szt…).</param>
/// <param name="Quantity">Quantity of the line, used only to keep the biggest items on top.</param>
public sealed record PrzedmiarAiPick(
    int LineIndex,
    string Name,
    string Unit,
    decimal Quantity);

/// <summary>
/// Builds the list of measurement positions that the user sends to the supplier search.
///
/// The web search has to stay both fast and cheap, so we do not send the whole bill,
/// only a handful of the most meaningful positions.
///
/// Each pick carries the index of its bill line, which lets the app line them up with
/// real bill data when merging results.
/// </summary>
public static class PrzedmiarAiSearch
{
    /// <summary>How many positions the supplier search will take into account.</summary>
    public const int MaxPositions = 5;

    /// <summary>Cap on the visible length of one position name sent to the web search.</summary>
    public const int MaxNameLength = 180;

    /// <summary>
    /// Picks up to five positions from a bill, largest quantity first, keeping the
    /// original bill order among equal quantities. Names that fold to the same key are
    /// kept only once, since they produce the same result twice.
    /// </summary>
    /// <param name="lines">Bill lines in their original order.</param>
    public static IReadOnlyList<PrzedmiarAiPick> Pick(IReadOnlyList<PrzedmiarBillLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Ordinal comparison is enough because keys are already folded before they are added.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var picks = new List<PrzedmiarAiPick>();

        // OrderByDescending is a stable sort, so lines with equal quantities keep their bill
        // order; the index is captured before sorting so it still points at the original line.
        foreach (var (line, index) in lines
                     .Select((line, index) => (line, index))
                     .OrderByDescending(item => item.Item1.Quantity))
        {
            // Take a clean copy: collapse runs of spaces and enforce the cap, so the
            // value sent to the search is small and predictable.
            var name = Clean(line.Name);
            // Names shorter than three characters after cleaning, including null or blank names,
            // are skipped and never reach the search.
            if (name.Length < 3)
            {
                continue;
            }

            // Fold the key so equivalent names collapse to the same entry.
            if (!seen.Add(KnrSearchText.Fold(name)))
            {
                // A later, smaller line whose folded name matches an earlier pick is dropped, so
                // the larger quantity wins.
                continue;
            }

            picks.Add(new PrzedmiarAiPick(index, name, line.Unit, line.Quantity));
            // Stopping at MaxPositions means an empty or short bill simply returns fewer picks,
            // possibly none.
            if (picks.Count == MaxPositions)
            {
                break;
            }
        }

        return picks;
    }

    private static string Clean(string name)
    {
        // Newlines in a measurement notation can sit anywhere, so collapse long
        // whitespace runs to a single space and enforce the length cap.
        var oneLine = string.Join(' ', (name ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A name of 200 characters is cut to 180 and then trimmed, so a cut landing after a space
        // may leave it shorter than 180.
        return oneLine.Length <= MaxNameLength
            ? oneLine
            : oneLine[..MaxNameLength].Trim();
    }
}
