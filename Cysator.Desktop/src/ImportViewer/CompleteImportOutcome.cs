namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Only Applied writes the viewer pane; Stale means a newer import won and
/// blindly assigning Snapshot would flash an abandoned file — the caller must drop it.
/// </summary>
public readonly struct CompleteImportOutcome
{
    /// <summary>Snapshot is the viewer's authoritative result for this artifact.</summary>
    public bool Applied { get; private init; }

    /// <summary>True when Applied is false — caller must not overwrite viewer state.</summary>
    public bool Stale => !Applied;

    /// <summary>
    /// The completed import when Applied, otherwise the CURRENT snapshot for status
    /// purposes only — never write its fields into viewer state.
    /// </summary>
    public ImportViewerSnapshot Snapshot { get; private init; }

    /// <summary>
    /// Only AppliedNow sets Applied, and it rejects a null snapshot.
    /// </summary>
    public static CompleteImportOutcome AppliedNow(ImportViewerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new CompleteImportOutcome { Applied = true, Snapshot = snapshot };
    }

    /// <summary>
    /// No null check here, so Snapshot may be null on the stale path.
    /// </summary>
    public static CompleteImportOutcome NotApplied(ImportViewerSnapshot currentSnapshot) =>
        new() { Applied = false, Snapshot = currentSnapshot };
}
