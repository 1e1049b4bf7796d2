/*
 * Turns the structural reading of each POZYCJA section into one semantic record, plus diagnostics
 * and counters for the whole estimate. Interpret walks the interpretations in order, finds each
 * section in the observation by its index, and reads only the entries inside that interpretation's
 * record ranges. A section with a non-Ok structural status gets a SkippedStructural record with no
 * fields; any other section gets a Mapped or Partial record. The policy acts twice: per record
 * under ErrorPosition, and once at the end under ErrorImport.
 */
namespace Cysator.Domain;

/// <summary>
/// Maps the key-value entries of each structurally accepted POZYCJA section to a semantic record
/// with the working-line fields: id, na (name), ob (quantity), cj (unit price) and jm (unit).
/// Other keys are classified: pending keys carry amounts that are not mapped yet, out-of-scope
/// keys are descriptive and shown read-only elsewhere, and any other key is unknown and handled
/// by the <see cref="CysatorUnknownKeyPolicy"/>.
/// </summary>
public sealed class CysatorPozycjaSemanticInterpreter
{
    /// <summary>
    /// The array order fixes the slots in mapped and the constructor arguments: 0 id, 1 na, 2 ob, 3
    /// cj, 4 jm. Reordering it would put fields into the wrong record properties.
    /// </summary>
    private static readonly string[] WorkingLineKeys = ["id", "na", "ob", "cj", "jm"];
    /// <summary>
    /// Matching here is ordinal and case-sensitive, as is Array.IndexOf on WorkingLineKeys, so a
    /// key such as "WA" is counted as unknown.
    /// </summary>
    private static readonly HashSet<string> PendingKeys = new(StringComparer.Ordinal) { "wa", "kj", "wn", "cjw", "krn" };
    private static readonly HashSet<string> OutOfScopeKeys = new(StringComparer.Ordinal) { "pd", "op", "opn", "nu", "mpn", "uw", "prn" };

    public CysatorSemanticEstimate Interpret(
        CysatorStructuralObservation observation,
        IReadOnlyList<CysatorPozycjaSectionInterpretation> pozycjaInterpretations,
        CysatorUnknownKeyPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(observation);
        ArgumentNullException.ThrowIfNull(pozycjaInterpretations);
        var records = new List<CysatorPozycjaSemanticRecord>();
        var diagnostics = new List<ImportDiagnostic>();
        int tabWarnings = 0, pending = 0, outOfScope = 0, unknown = 0;

        foreach (var interpretation in pozycjaInterpretations)
        {
            // SectionIndex must be a valid index into observation.Sections, or the indexer throws.
            var section = observation.Sections[interpretation.SectionIndex];
            if (interpretation.Status != CysatorPozycjaInterpretStatus.Ok)
            {
                records.Add(new CysatorPozycjaSemanticRecord(
                    interpretation.SectionIndex,
                    CysatorPozycjaSemanticStatus.SkippedStructural,
                    interpretation.Status,
                    null, null, null, null, null));
                continue;
            }

            // There is one slot per working-line key, and each stays null until its key is seen. A
            // slot still null at the end makes the record Partial.
            var mapped = new CysatorSemanticMappedField?[WorkingLineKeys.Length];
            var complete = true;
            var unknownInRecord = false;
            foreach (var range in interpretation.RecordRanges)
            {
                for (var i = range.StartIndex; i < range.EndIndexExclusive; i++)
                {
                    var entry = section.Entries[i];
                    // IndexOf returns -1 for a key outside the working line, which sends the entry
                    // to the classification below.
                    var slot = Array.IndexOf(WorkingLineKeys, entry.Key);
                    if (slot >= 0)
                    {
                        if (mapped[slot] is not null)
                        {
                            // The first occurrence wins; later ones are only reported.
                            diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticDuplicateMvpField,
                                $"Duplicate key '{entry.Key}' in POZYCJA; the first occurrence is used.", section, entry));
                            continue;
                        }

                        // The occurrence keeps the entry's index i within the section along with
                        // its key, raw value and line number.
                        mapped[slot] = new CysatorSemanticMappedField(
                            new CysatorSemanticFieldOccurrence(i, entry.Key, entry.RawValue, entry.LineNumber));
                        // An empty or TAB-holding value still fills the slot. A later duplicate of
                        // that key is therefore reported, not mapped, and the record can no longer
                        // be Mapped.
                        if (entry.RawValue.Length == 0)
                        {
                            complete = false;
                            diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticEmptyMvpField,
                                $"Key '{entry.Key}' in POZYCJA has an empty value.", section, entry));
                        }
                        else if (entry.RawValue.Contains('\t'))
                        {
                            // A TAB-separated value is kept raw; it is not split into one field.
                            complete = false;
                            tabWarnings++;
                            diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticTabUnparsed,
                                $"Key '{entry.Key}' in POZYCJA holds TAB-separated values that are not split.", section, entry));
                        }

                        continue;
                    }

                    // Pending, out-of-scope and unknown keys only add counts and diagnostics and
                    // never fill a slot. Only unknown keys can change a record's status.
                    if (PendingKeys.Contains(entry.Key))
                    {
                        pending++;
                        diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticPendingKey,
                            $"Key '{entry.Key}' in POZYCJA is recognised but not mapped yet.", section, entry));
                    }
                    else if (OutOfScopeKeys.Contains(entry.Key))
                    {
                        outOfScope++;
                        diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticOutOfScopeKey,
                            $"Key '{entry.Key}' in POZYCJA is outside the semantic mapping.", section, entry));
                    }
                    else
                    {
                        unknown++;
                        unknownInRecord = true;
                        diagnostics.Add(Diagnostic(CysatorImportDiagnosticCodes.SemanticUnknownKey,
                            $"Unknown key '{entry.Key}' in POZYCJA.", section, entry));
                    }
                }
            }

            // Example: a record with id, na, ob and cj but no jm leaves slot 4 null, so complete
            // turns false and the status is Partial. A missing key adds no diagnostic of its own.
            complete &= mapped.All(m => m is not null);
            // Under ErrorPosition an unknown key keeps the record from counting as fully mapped.
            var status = complete && !(unknownInRecord && policy == CysatorUnknownKeyPolicy.ErrorPosition)
                ? CysatorPozycjaSemanticStatus.Mapped
                : CysatorPozycjaSemanticStatus.Partial;
            records.Add(new CysatorPozycjaSemanticRecord(
                interpretation.SectionIndex,
                status,
                interpretation.Status,
                mapped[0], mapped[1], mapped[2], mapped[3], mapped[4]));
        }

        // Under ErrorImport any unknown key fails the whole semantic import.
        var importFailed = unknown > 0 && policy == CysatorUnknownKeyPolicy.ErrorImport;
        // The count covers every unknown occurrence across all sections, repeats included. The
        // failure adds one summary diagnostic; all records are still returned with their
        // per-record statuses unchanged.
        if (importFailed)
        {
            diagnostics.Add(new ImportDiagnostic(
                CysatorImportDiagnosticCodes.SemanticImportFailed,
                $"Semantic import failed: {unknown} unknown key occurrence(s) in POZYCJA sections."));
        }

        return new CysatorSemanticEstimate(records, diagnostics, tabWarnings, importFailed, pending, outOfScope, unknown);
    }

    /// <summary>
    /// Each diagnostic carries the section name, the key and its source line number, so a message
    /// can be traced back to the file.
    /// </summary>
    private static ImportDiagnostic Diagnostic(string code, string message, CysatorSectionObservation section, CysatorKeyValueObservation entry) =>
        new(code, message, section.Name, entry.Key, entry.LineNumber);
}
