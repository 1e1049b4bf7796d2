/*
 * Holds draft R/M/S price lines with their source, and the draft wrapping them with a rejected
 * count and a note.
 */
namespace Cysator.Domain;


public sealed record RmsDraftLine(
    RmsDraftKind Kind,
    string Name,
    string Unit,
    decimal UnitPriceNet,
    string SourceUrl,
    string SourceTitle,
    decimal? AmountPerUnit = null);

public sealed record RmsPriceDraft(
    IReadOnlyList<RmsDraftLine> Lines,
    int Rejected,
    string Note)
{
    public static RmsPriceDraft Empty(string note) => new([], 0, note);
}
