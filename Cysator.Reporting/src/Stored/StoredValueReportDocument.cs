namespace Cysator.Reporting.Stored;

/// <summary>
/// One Norm-4.0.1.2 value-estimate page for display or export. Every money
/// number carries its raw CYSATOR spelling beside the formatted text; whether a
/// cell is a stored project-file cell or session-derived is part of the
/// screen contract and is not smoothed over.
/// </summary>
public sealed class StoredValueReportDocument
{
    /// <summary>
    /// Builds one printable page from a parsed observation, the aggregates
    /// shown in the estimate window and the estimate's own resource
    /// dictionary, optionally overlaid by an unwritten session.
    /// </summary>
    /// <param name="productName">Visible product name for every output.</param>
    /// <param name="title">Project title read from the file or empty.</param>
    /// <param name="objectName">Object name read from the file or empty.</param>
    /// <param name="fileName">Opened file name without directory.</param>
    /// <param name="printedAt">Generation time; rendered in local time.</param>
    /// <param name="disclaimer">Mandatory file-not-Norm line.</param>
    /// <param name="rows">Value rows in tree order.</param>
    /// <param name="overheads">Overhead rows.</param>
    /// <param name="dzialTotals">Dział subtotal rows.</param>
    /// <param name="multipliers">Working-multiplier echo line.</param>
    /// <param name="summary">Final total block.</param>
    /// <param name="dictionary">Resources in the file's dictionaries.</param>
    /// <param name="session">Unwritten session overlay or null.</param>
    /// <param name="licenseLine">
    /// Phrase of a valid license when its number is known; null otherwise so a
    /// page of a non-registered session carries no license text at all.
    /// </param>
    public StoredValueReportDocument(
        string productName,
        string title,
        string objectName,
        string fileName,
        DateTimeOffset printedAt,
        string disclaimer,
        IReadOnlyList<StoredValueReportRow> rows,
        IReadOnlyList<StoredValueReportOverhead> overheads,
        IReadOnlyList<StoredValueReportDzialTotal> dzialTotals,
        IReadOnlyList<StoredValueReportMultiplier> multipliers,
        StoredValueReportSummary summary,
        IReadOnlyList<StoredValueReportResource> dictionary,
        StoredSessionOverlay? session = null,
        string? licenseLine = null)
    {
        // Only reference arguments are checked here; session and licenseLine may be null, and a
        // null anywhere else fails at construction rather than later during rendering.
        ArgumentNullException.ThrowIfNull(productName);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(objectName);
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(disclaimer);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(overheads);
        ArgumentNullException.ThrowIfNull(dzialTotals);
        ArgumentNullException.ThrowIfNull(multipliers);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(dictionary);

        ProductName = productName;
        Title = title;
        ObjectName = objectName;
        FileName = fileName;
        PrintedAt = printedAt;
        Disclaimer = disclaimer;
        // The lists are copied into arrays so that a caller who later changes its own list cannot
        // alter a document that has already been built.
        Rows = rows.ToArray();
        Overheads = overheads.ToArray();
        DzialTotals = dzialTotals.ToArray();
        Multipliers = multipliers.ToArray();
        Summary = summary;
        Dictionary = dictionary.ToArray();
        Session = session;
        // HasSession is fixed at construction from the overlay, so the flag and Session always
        // agree.
        HasSession = session is not null;
        // A blank or whitespace-only license phrase becomes null, so renderers test one case for
        // "no license text"; " nr 12 " is stored as "nr 12".
        LicenseLine = string.IsNullOrWhiteSpace(licenseLine) ? null : licenseLine.Trim();
    }

    /// <summary>Visible product name for every output.</summary>
    public string ProductName { get; }

    /// <summary>Project title read from the file or empty.</summary>
    public string Title { get; }

    /// <summary>Object name read from the file or empty.</summary>
    public string ObjectName { get; }

    /// <summary>Opened file name without directory.</summary>
    public string FileName { get; }

    /// <summary>Generation time; rendered in local time.</summary>
    public DateTimeOffset PrintedAt { get; }

    /// <summary>Mandatory file-not-Norm line.</summary>
    public string Disclaimer { get; }

    /// <summary>Value rows in tree order.</summary>
    public IReadOnlyList<StoredValueReportRow> Rows { get; }

    /// <summary>Overhead rows.</summary>
    public IReadOnlyList<StoredValueReportOverhead> Overheads { get; }

    /// <summary>Dział subtotal rows.</summary>
    public IReadOnlyList<StoredValueReportDzialTotal> DzialTotals { get; }

    /// <summary>Working-multiplier echo line.</summary>
    public IReadOnlyList<StoredValueReportMultiplier> Multipliers { get; }

    /// <summary>Final total block.</summary>
    public StoredValueReportSummary Summary { get; }

    /// <summary>Resources in the file's dictionaries.</summary>
    public IReadOnlyList<StoredValueReportResource> Dictionary { get; }

    /// <summary>Unwritten session overlay or null.</summary>
    public StoredSessionOverlay? Session { get; }

    /// <summary>True when an unwritten session overlay is shown.</summary>
    public bool HasSession { get; }

    /// <summary>
    /// Phrase of a valid license when its number is known; null otherwise so a
    /// page of a non-registered session carries no license text at all.
    /// </summary>
    public string? LicenseLine { get; }
}
