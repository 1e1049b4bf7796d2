/*
 * Holds one viewer's state across loads: screen state, snapshot, source, working estimate and two
 * status messages. A load starts with BeginLoading, which bumps a generation counter; the caller
 * later reports either CompleteImport or FailFileRead with the generation it captured, and reports
 * carrying an older generation are ignored. Import replaces Source and Snapshot and clears
 * Working, which appears only through TryCreateWorking or ApplyPersistedDocument. Line edits are
 * passed to the WorkingEstimate, and the session only turns their results into status text.
 */
using Cysator.Domain;
using Cysator.Import.Cysator;


namespace Cysator.Desktop.ImportViewer;

/// <summary>
/// Orchestrates a single load: pick file → read bytes → <see cref="ICysatorImporter"/> →
/// immutable <see cref="SourceEstimate"/> → projection → <see cref="ImportViewerSnapshot"/>.
/// Does NOT build Premises / Estimate / totals / VAT.
/// </summary>
public sealed class ImportViewerSession
{
    /// <summary>
    /// Set from the snapshot after an import, to Loading by BeginLoading and to FileReadError by a
    /// current read failure.
    /// </summary>
    public ImportViewerScreenState ScreenState { get; private set; }

    public ImportViewerSnapshot? Snapshot { get; private set; }

    /// <summary>
    /// Source of the active document. Set by a successful import (<see cref="CompleteImport"/>)
    /// or by opening a persisted document (<see cref="ApplyPersistedDocument"/>).
    /// Failed file reads and Working creation leave it unchanged.
    /// </summary>
    public SourceEstimate? Source { get; private set; }

    public WorkingEstimate? Working { get; private set; }

    public string? StatusMessage { get; private set; }

    public string? WorkingStatusMessage { get; private set; }

    /// <summary>
    /// Follows Snapshot, so after a file read error it still shows the previously loaded path.
    /// </summary>
    public string? FilePath => Snapshot?.FilePath;

    public void SetWorkingStatusMessage(string? message) => WorkingStatusMessage = message;

    public bool IsLoading => ScreenState == ImportViewerScreenState.Loading;

    /// <summary>
    /// True when a fully imported session has no active WorkingEstimate yet.
    /// The UI calls <see cref="TryCreateWorking"/> explicitly (button or successful import); import never creates Working.
    /// </summary>
    public bool CanTryCreateWorking => Source is not null
                                       && Working is null
                                       && !IsLoading;

    /// <summary>
    /// Acts only while Loading and restores the last snapshot's state, or Empty when there is none.
    /// StatusMessage is reset only when no snapshot exists. The generation is not changed, so a
    /// completion carrying the current generation still applies.
    /// </summary>
    public void NotifyFilePickerCancelled()
    {
        if (ScreenState == ImportViewerScreenState.Loading)
        {
            ScreenState = Snapshot?.ScreenState ?? ImportViewerScreenState.Empty;
            StatusMessage = Snapshot is null
                ? "Wybierz plik .cysator, aby zobaczyć pozycje MVP."
                : StatusMessage;
        }
    }

    /// <summary>
    /// Incrementing makes every earlier load stale. Example: load A gets generation 1 and load B
    /// gets 2; A's CompleteImport with 1 then returns NotApplied and changes nothing.
    /// </summary>
    public void BeginLoading()
    {
        _loadGeneration++;
        ScreenState = ImportViewerScreenState.Loading;
        StatusMessage = "Wczytywanie pliku…";
    }

    /// <summary>
    /// Runs the local import from fully-read bytes (never file paths) for the given load
    /// generation; completions of an older generation are not applied.
    /// Replaces session Source/Snapshot and clears Working. Imports do NOT auto-create WorkingEstimate.
    /// </summary>
    public CompleteImportOutcome CompleteImport(byte[] rawBytes, string filePath, int generation)
    {
        ArgumentNullException.ThrowIfNull(rawBytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (generation != _loadGeneration)
        {
            // Returns the current snapshot so the caller can keep showing it.
            return CompleteImportOutcome.NotApplied(Snapshot);
        }

        // Import and projection both finish before any state is assigned, so an exception from
        // either leaves Source, Snapshot and Working as they were.
        var source = _importer.Import(rawBytes, null);
        var snapshot = ImportViewerProjection.Project(source, filePath);

        Source = source;
        Snapshot = snapshot;
        // Clearing Working here means a Working built from an earlier source is never paired with
        // the new Source.
        Working = null;
        WorkingStatusMessage = null;
        ScreenState = snapshot.ScreenState;
        StatusMessage = BuildStatusMessage(snapshot);

        return CompleteImportOutcome.AppliedNow(snapshot);
    }

    public void FailFileRead(string message, int generation)
    {
        // A stale failure is ignored; a current one changes only the screen state and message and
        // keeps the earlier Source and Snapshot.
        if (generation != _loadGeneration)
        {
            return;
        }

        ScreenState = ImportViewerScreenState.FileReadError;
        StatusMessage = message;
    }

    /// <summary>
    /// Creates a transient WorkingEstimate from the current SourceEstimate only.
    /// Does not mutate Source/Snapshot or import diagnostics. No calc/premises.
    /// On refusal, leaves the current snapshot and status untouched.
    /// </summary>
    public WorkingEstimateCreateResult TryCreateWorking()
    {
        // Refusals are checked in order, missing source before existing Working, and neither
        // touches Working, Source or Snapshot.
        if (Source is null)
        {
            WorkingStatusMessage =
                "Brak zaimportowanego źródła — najpierw otwórz plik CYSATOR.";
            return WorkingEstimateCreateResult.Failed(
                NoSourceWorkingCode,
                "No SourceEstimate is available in the session.");
        }

        if (Working is not null)
        {
            WorkingStatusMessage =
                "Kopia robocza już istnieje — nie nadpisano. Edytuj bieżące linie albo odrzuć kopię, aby utworzyć od nowa.";
            return WorkingEstimateCreateResult.Failed(
                WorkingAlreadyExistsCode,
                "A WorkingEstimate already exists in the session; refusing to overwrite.");
        }

        var create = WorkingEstimate.TryCreateFromSemantic(Source);
        if (create.Succeeded)
        {
            Working = create.Working;

            // After success Working is non-null. The breakdown is built only when sections were
            // skipped and a snapshot exists, and an empty breakdown falls back to the count-only
            // wording.
            var skippedSections = Working!.SkippedSections.Count;
            var skippedBreakdown = skippedSections > 0 && Snapshot is not null
                ? ImportViewerDiagnosticSummaries.FormatSkippedStructuralBreakdown(Snapshot.SkippedStructural)
                : string.Empty;
            WorkingStatusMessage =
                $"Utworzono kopię roboczą „{Working.Title}”: {Working.Lines.Count} linii MVP"
                + (skippedSections > 0
                    ? string.IsNullOrEmpty(skippedBreakdown)
                        ? $", {skippedSections} sekcji pominiętych strukturalnie (poza liniami)"
                        : $", {skippedSections} sekcji pominiętych strukturalnie ({skippedBreakdown})"
                    : string.Empty)
                + ". Bez kalkulacji. Trwały zapis: Zapisz / Zapisz jako nowy (JSON V1 + source.cysator; nie nadpisuje oryginalnego .cysator).";
        }
        else
        {
            // Working is still null here because an existing Working was refused earlier; only the
            // message changes.
            WorkingStatusMessage =
                $"Nie utworzono Working: {create.FailureReason} [{create.FailureCode}]. "
                + "Podgląd Source i diagnostyki pozostają bez zmian. Istniejąca kopia robocza (jeśli była) nie została usunięta.";
        }

        return create;
    }

    /// <summary>
    /// Applies a typed single-field draft to the active session Working only.
    /// SourceEstimate/Snapshot/SemanticLine are never mutated; no persistence here.
    /// </summary>
    public WorkingLineRawFieldUpdateResult TryUpdateWorkingLineRawField(
        Guid lineId,
        WorkingEditableRawField field,
        string? currentRaw)
    {
        // Without a Working the edit is refused with a fixed code; otherwise the WorkingEstimate
        // decides, and its result is returned unchanged.
        if (Working is null)
        {
            WorkingStatusMessage = "Brak aktywnej kopii roboczej — utwórz Working przed edycją pola pozycji.";
            return WorkingLineRawFieldUpdateResult.Failed("CYSATOR_WORKING_RAW_NO_WORKING", "No active WorkingEstimate in the session.");
        }

        var result = Working.TryUpdateLineRawField(lineId, field, currentRaw);
        if (result.Succeeded)
        {
            // Picks the Polish noun for the message; any other field gets the generic "pole".
            var label = field switch
            {
                WorkingEditableRawField.Name => "nazwę",
                WorkingEditableRawField.Unit => "jednostkę (jm)",
                WorkingEditableRawField.Quantity => "obmiar (ob)",
                _ => "pole",
            };

            WorkingStatusMessage =
                $"Zaktualizowano {label} pozycji w kopii roboczej (tylko CurrentRaw; SourceRaw bez zmian). "
                + "Użyj Zapisz, aby utrwalić dokument (JSON V1).";
        }
        else
        {
            WorkingStatusMessage =
                $"Nie zaktualizowano pola Working: {result.FailureReason} [{result.FailureCode}].";
        }

        return result;
    }

    /// <summary>
    /// Applies multiple raw-value edits atomically on one Working line (wszystko albo nic).
    /// Lines order and IDs unchanged; SourceRaw unchanged; no persistence here.
    /// </summary>
    public WorkingLineRawFieldUpdateResult TryUpdateWorkingLineRawFields(
        Guid lineId,
        IReadOnlyList<(WorkingEditableRawField Field, string? CurrentRaw)> updates)
    {
        // A null list throws even when no Working exists.
        ArgumentNullException.ThrowIfNull(updates);

        if (Working is null)
        {
            WorkingStatusMessage = "Brak aktywnej kopii roboczej — utwórz Working przed edycją pól pozycji.";
            return WorkingLineRawFieldUpdateResult.Failed(
                "CYSATOR_WORKING_RAW_NO_WORKING",
                "No active WorkingEstimate in the session.");
        }

        var result = Working.TryUpdateLineRawFields(lineId, updates);
        if (result.Succeeded)
        {
            // A successful call with an empty update list gets a "no changes" message instead of
            // the applied-count message.
            WorkingStatusMessage = updates.Count == 0
                ? "Brak zmian pól Working do zastosowania."
                : $"Zastosowano {updates.Count} szkic(ów) pól pozycji w kopii roboczej (atomowo; SourceRaw bez zmian). "
                  + "Użyj Zapisz, aby utrwalić dokument (JSON V1).";
        }
        else
        {
            WorkingStatusMessage =
                $"Nie zastosowano szkiców pól Working: {result.FailureReason} [{result.FailureCode}]. "
                + "Working bez zmian częściowych.";
        }

        return result;
    }

    /// <summary>
    /// Activates a decoded persisted Source + validated Working pair as the current session
    /// document. Snapshot projection uses the given display path (source.cysator path).
    /// </summary>
    public void ApplyPersistedDocument(SourceEstimate source, WorkingEstimate working, string displayPath)
    {
        // Source and Working are set together from the stored document without
        // TryCreateFromSemantic. The load generation is neither checked nor incremented.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(working);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayPath);

        Source = source;
        Working = working;

        var snapshot = ImportViewerProjection.Project(source, displayPath);
        Snapshot = snapshot;
        ScreenState = snapshot.ScreenState;
        StatusMessage = $"Otwarto zapisany dokument ({working.Lines.Count} linii Working). "
                        + "Źródło odtworzone z source.cysator; Working z document.json (bez TryCreateFromSemantic).";

        WorkingStatusMessage =
            $"Aktywny dokument: „{working.Title}”. Edycja wymaga zapisu, aby utrwalić zmiany.";
    }

    /// <summary>
    /// Source and Snapshot are kept, so CanTryCreateWorking becomes true again unless a load is in
    /// progress.
    /// </summary>
    public void ClearWorkingDocument()
    {
        Working = null;
        WorkingStatusMessage = "Odrzucono niezapisane zmiany kopii roboczej.";
    }

    /// <summary>
    /// Returns the generation of the latest load started. Completions carrying an older
    /// generation are ignored.
    /// </summary>
    public int CurrentGeneration => _loadGeneration;

    public const string NoSourceWorkingCode = "CYSATOR_WORKING_CREATE_NO_SOURCE";

    public const string WorkingAlreadyExistsCode = "CYSATOR_WORKING_CREATE_ALREADY_EXISTS";

    private readonly ICysatorImporter _importer;
    /// <summary>
    /// Starts at 0 and is changed only by BeginLoading.
    /// </summary>
    private int _loadGeneration;

    public ImportViewerSession(ICysatorImporter? importer = null)
    {
        // With no importer given, the default importer rejects unknown keys.
        _importer = importer ?? new CysatorImportScaffold(CysatorUnknownKeyPolicy.RejectUnknownKeys);
    }

    /// <summary>
    /// Priority: a semantic ImportFailed, then no positions, then PartialPositions, then
    /// ReadyWithWarnings, then plain success. Example: five positions with ReadyWithWarnings give
    /// "Wczytano 5 pozycji z ostrzeżeniami." plus the aggregates and the fixed trailing notes.
    /// </summary>
    private static string BuildStatusMessage(ImportViewerSnapshot snapshot)
    {
        if (snapshot.SemanticImportFailed)
        {
            return "Import semantyczny zakończył się niepowodzeniem (ImportFailed). Working nie może zostać utworzony — sprawdź diagnostyki semantyczne.";
        }

        // When there are no positions, the message depends on whether POZYCJA sections were
        // skipped, and the skipped and non-POZYCJA summaries are appended.
        if (snapshot.Positions.Count == 0)
        {
            var lines = new List<string>
            {
                snapshot.SkippedStructural.Count > 0
                    ? "Brak zmapowanych pozycji MVP. Sekcje POZYCJA zostały pominięte strukturalnie — zobacz listę poniżej."
                    : "Brak rozpoznanych pozycji MVP w tym pliku.",
            };

            ImportViewerDiagnosticSummaries.AppendSkippedAndNonPozycja(lines, snapshot);
            return string.Join(" ", lines);
        }

        var aggregates = FormatSemanticAggregates(snapshot);
        if (snapshot.ScreenState == ImportViewerScreenState.PartialPositions)
        {
            return $"Wczytano {snapshot.Positions.Count} pozycji (część Partial). "
                   + "CYSATOR_PARSE_NOT_IMPLEMENTED = brak mapowania finansowego/calc (nie oznacza braku POZYCJA). "
                   + aggregates
                   + " Podgląd wartości z pliku (ELEMENT/RMS/narzuty) bez przeliczenia. Kopia robocza MVP po udanym imporcie (lub przycisk Utwórz).";
        }

        if (snapshot.ScreenState == ImportViewerScreenState.ReadyWithWarnings)
        {
            return $"Wczytano {snapshot.Positions.Count} pozycji z ostrzeżeniami. "
                   + "CYSATOR_PARSE_NOT_IMPLEMENTED = brak mapowania finansowego/calc (nie oznacza braku POZYCJA). "
                   + aggregates
                   + " Podgląd wartości z pliku (ELEMENT/RMS/narzuty) bez przeliczenia. Kopia robocza MVP po udanym imporcie (lub przycisk Utwórz).";
        }

        return $"Wczytano {snapshot.Positions.Count} pozycji MVP. "
               + "CYSATOR_PARSE_NOT_IMPLEMENTED = brak mapowania finansowego/calc (nie oznacza braku POZYCJA). "
               + aggregates
               + " Podgląd wartości z pliku (ELEMENT/RMS/narzuty) bez przeliczenia. Kopia robocza MVP po udanym imporcie (lub przycisk Utwórz).";
    }

    /// <summary>
    /// Starts with the skipped and non-POZYCJA summary parts, then adds each counter only when it
    /// is above zero, joined by spaces; with nothing to report it returns an empty string. Example:
    /// 2 TAB warnings and 1 unknown key give "TAB nierozdzielone: 2 unknown keys: 1", plus any
    /// summary parts placed before them.
    /// </summary>
    private static string FormatSemanticAggregates(ImportViewerSnapshot snapshot)
    {
        var parts = new List<string>();
        ImportViewerDiagnosticSummaries.AppendSkippedAndNonPozycja(parts, snapshot);

        if (snapshot.TabDelimitedWarningCount > 0)
        {
            parts.Add($"TAB nierozdzielone: {snapshot.TabDelimitedWarningCount}");
        }

        if (snapshot.PendingKeyOccurrenceCount > 0)
        {
            // The per-key breakdown is added in parentheses only when the summary helper returns
            // non-empty text.
            var breakdown = ImportViewerDiagnosticSummaries.FormatPendingKeyBreakdown(snapshot.SemanticDiagnostics);
            parts.Add(string.IsNullOrEmpty(breakdown)
                ? $"PENDING keys: {snapshot.PendingKeyOccurrenceCount}"
                : $"PENDING keys: {snapshot.PendingKeyOccurrenceCount} ({breakdown})");
        }

        if (snapshot.OutOfScopeKeyOccurrenceCount > 0)
        {
            parts.Add($"OUT_OF_SCOPE: {snapshot.OutOfScopeKeyOccurrenceCount}");
        }

        if (snapshot.UnknownKeyOccurrenceCount > 0)
        {
            parts.Add($"unknown keys: {snapshot.UnknownKeyOccurrenceCount}");
        }

        return parts.Count == 0 ? string.Empty : string.Join(" ", parts);
    }
}
