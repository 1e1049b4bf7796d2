/*
 * Splits a stored catalog-basis value into family, table and column by their position among the
 * segments of its tab field, then grades the result. FromRaw is the parsing path; the constructor
 * only stores the values and checks that the tab is not null.
 */
namespace Cysator.Domain;

/// <summary>
/// Catalog-basis tab decomposed into catalog family, table, column and short
/// label, together with its parse status.
/// </summary>
public sealed class CysatorStoredCatalogBasis
{
    public CysatorStoredCatalogBasis(
        CysatorStoredTabField tab,
        string catalogFamily,
        string table,
        string column,
        string shortLabel,
        CysatorStoredParseStatus status)
    {
        ArgumentNullException.ThrowIfNull(tab);
        Tab = tab;
        CatalogFamily = catalogFamily;
        Table = table;
        Column = column;
        ShortLabel = shortLabel;
        Status = status;
    }

    public CysatorStoredTabField Tab { get; }

    public string CatalogFamily { get; }

    public string Table { get; }

    public string Column { get; }

    public string ShortLabel { get; }

    public CysatorStoredParseStatus Status { get; }

    public static CysatorStoredCatalogBasis FromRaw(string raw, bool keyPresent)
    {
        var tab = CysatorStoredTabField.FromRaw(raw, keyPresent);
        // Missing and empty values stop before any segment lookup, returning either the shared
        // Missing instance or an all-null Empty result.
        if (tab.Status == CysatorStoredParseStatus.Missing)
        {
            return Missing;
        }

        if (tab.Status == CysatorStoredParseStatus.Empty)
        {
            return new CysatorStoredCatalogBasis(
                tab, null, null, null, null, CysatorStoredParseStatus.Empty);
        }

        // Segment 0 is never read. SegmentOrNull treats an out-of-range index or an empty segment
        // as absent.
        var family = SegmentOrNull(tab, 1);
        string table = null;
        string column = null;
        // The layout depends on the segment count. With five or more segments, table and column
        // come from segments 3 and 4 and segment 2 is skipped; with four, from segments 2 and 3;
        // with three, only the table, from segment 2. For segments a, b, c, d this gives family b,
        // table c, column d.
        if (tab.Segments.Count >= 5)
        {
            table = SegmentOrNull(tab, 3);
            column = SegmentOrNull(tab, 4);
        }
        else if (tab.Segments.Count >= 4)
        {
            table = SegmentOrNull(tab, 2);
            column = SegmentOrNull(tab, 3);
        }
        else if (tab.Segments.Count >= 3)
        {
            table = SegmentOrNull(tab, 2);
        }

        var shortLabel = PositionCatalogLabel.Read(raw);
        // Parsed when family, table and column are all present, Partial when only some are, and
        // Unparsed when none are; the short label plays no part.
        var status = family is not null || table is not null || column is not null
            ? family is not null && table is not null && column is not null
                ? CysatorStoredParseStatus.Parsed
                : CysatorStoredParseStatus.Partial
            : CysatorStoredParseStatus.Unparsed;
        return new CysatorStoredCatalogBasis(
            tab, family, table, column, shortLabel, status);
    }

    private static string SegmentOrNull(CysatorStoredTabField tab, int index) =>
        index >= 0 && index < tab.Segments.Count && tab.Segments[index].Length != 0
            ? tab.Segments[index]
            : null;

    public static CysatorStoredCatalogBasis Missing { get; } =
        new(CysatorStoredTabField.Missing(), null, null, null, null, CysatorStoredParseStatus.Missing);
}
