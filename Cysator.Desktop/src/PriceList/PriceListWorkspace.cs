/*
 * Keeps an in-memory list of price-list documents backed by an IPriceListStore, along with the
 * current selection, a document marked active for L2, and the last status and error text for the
 * user. Load should run first to fill the settings and the list from the store. Every later change
 * builds a new document with WithItems or WithStatus and passes it to Save. Save writes to the
 * store and, only on success, upserts the document into the list, which is then kept newest
 * quarter first. Reject is the exception: it drops a draft from the list without calling the
 * store.
 */
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;
using DomainCysatorUnknownKeyPolicy = Cysator.Domain.CysatorUnknownKeyPolicy;

namespace Cysator.Desktop.PriceList;

/// <summary>Wspólny widok list cenników dla MainWindow i oddzielnych okien modułu.</summary>
public sealed class PriceListWorkspace : ITenderPriceListTarget
{
    private readonly IPriceListStore _store;
    private readonly ICysatorImporter _importer;
    /// <summary>
    /// Local copy of the store's documents. Load keeps the store's order; after any Upsert the list
    /// is sorted by year, then quarter, descending.
    /// </summary>
    private readonly List<PriceListDocument> _documents = new();

    public PriceListSettings Settings { get; private set; } = PriceListSettings.Default;

    public PriceListWorkspace(IPriceListStore store, ICysatorImporter? importer = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // With no importer supplied, a scaffold importer configured with the WarningOnly
        // unknown-key policy is used.
        _importer = importer ?? new CysatorImportScaffold(DomainCysatorUnknownKeyPolicy.WarningOnly);
    }
    /// <summary>
    /// Lies under the roaming application-data folder. Load only reports it in the status text; the
    /// workspace never passes it to the store.
    /// </summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "KosztownyTajski", "price-lists");

    public IReadOnlyList<PriceListDocument> Documents => _documents;
    public PriceListDocument? Selected { get; private set; }
    /// <summary>
    /// Changed only through SetActiveForL2. Load, Save and Reject never touch it, so it can still
    /// point at a document that is no longer in the list.
    /// </summary>
    public PriceListDocument? ActiveForL2 { get; private set; }
    public string? LastStatus { get; private set; }
    public string? LastError { get; private set; }

    public bool Load()
    {
        var settings = _store.TryLoadSettings();
        // If the settings load fails or returns nothing, the current Settings (Default at first)
        // stay in place and Load does not fail.
        if (settings.Succeeded && settings.Settings is not null) Settings = settings.Settings;
        var loaded = _store.TryList();
        if (!loaded.Succeeded || loaded.Documents is null)
        {
            // A failed list load leaves the previous documents and selection untouched.
            LastError = loaded.FailureReason ?? "Nie udało się wczytać cenników.";
            LastStatus = LastError;
            return false;
        }
        _documents.Clear();
        _documents.AddRange(loaded.Documents);
        // The ??= keeps an existing selection across reloads, even if that document is missing
        // from the new list. Only a null selection moves to the first document, or stays null when
        // the list is empty.
        Selected ??= _documents.FirstOrDefault();
        LastError = null;
        LastStatus = $"Cenniki: {_documents.Count}. Zapis: {DefaultDirectory}.";
        return true;
    }
    public void Select(PriceListDocument? document) => Selected = document;

    public void SetActiveForL2(PriceListDocument? document) => ActiveForL2 = document;

    public bool Save(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = _store.TrySave(document);
        if (!result.Succeeded)
        {
            LastError = result.FailureReason ?? "Nie udało się zapisać cennika.";
            LastStatus = LastError;
            return false;
        }
        // The list and selection change only after the store accepts the write, so a failed save
        // leaves both as they were.
        Upsert(document);
        Selected = document;
        LastError = null;
        LastStatus = "Zapisano " + document.Quarter.Label + " (" + document.Items.Count + " pozycji).";
        return true;
    }

    public bool SaveSettings(PriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var result = _store.TrySaveSettings(settings);
        if (!result.Succeeded)
        {
            // Unlike Save, a failure here leaves LastStatus unchanged, and LastError becomes null
            // when the store gives no reason.
            LastError = result.FailureReason;
            return false;
        }
        Settings = settings;
        return true;
    }

    public PriceListDocument CreateEmpty(PriceListQuarter quarter)
    {
        // Creates a fresh id as a D-format GUID, with Draft status, no items and the current
        // Settings. The result of Save is ignored: if the store rejects the write, the document is
        // still returned but is neither in Documents nor Selected.
        var doc = new PriceListDocument(Guid.NewGuid().ToString("D"), 1, quarter, PriceListStatus.Draft, Array.Empty<PriceListItem>(), Settings, null, null, DateTimeOffset.UtcNow);
        Save(doc);
        return doc;
    }

    public bool SeedFromCysator(IEnumerable<(string Path, byte[] Bytes, DateTimeOffset Modified)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // With nothing selected, an empty draft for the current local-time quarter is created and
        // saved first. So a run in which every file fails still leaves a new document behind.
        var baseDocument = Selected ?? CreateEmpty(PriceListQuarter.FromDate(DateTimeOffset.Now));
        var items = new List<PriceListItem>(baseDocument.Items);
        var imported = 0;
        var failed = 0;
        foreach (var f in files)
        {
            try
            {
                // Each file is imported on its own. Any exception counts that file as skipped and
                // the loop moves on to the next one.
                var estimate = _importer.Import(f.Bytes, null);
                items.AddRange(PriceListCysatorSeed.FromEstimate(estimate.ReadonlyEstimate, f.Path, f.Modified));
                imported++;
            }
            catch (Exception)
            {
                failed++;
            }
        }
        // Merge sees the base document's items and all newly seeded items together, so whatever
        // combining it does spans every file and the existing list.
        var merged = PriceListCysatorSeed.Merge(items);
        var ok = Save(baseDocument.WithItems(merged));
        // Overwrites the status that Save wrote. The skipped count is added only when some file
        // failed; on a failed save, Save's error is shown again.
        LastStatus = ok
            ? $"Utworzono cennik z kosztorysów: {merged.Count} pozycji R/M/S z {imported} plików.{(failed == 0 ? string.Empty : $" Pominięto {failed}.")}"
            : LastError;
        // Returns false when no file was imported, even if saving succeeded. For example, three
        // files that all throw give false, yet the base document was still saved.
        return ok && imported > 0;
    }

    public IReadOnlyList<PriceListItem> FilteredItems(string? query, string? type)
    {
        var list = Selected?.Items ?? Array.Empty<PriceListItem>();
        // "Wszystkie" means no type filter. Any other non-blank type keeps only items whose Type
        // matches it case-insensitively.
        if (!string.IsNullOrWhiteSpace(type) && !string.Equals(type, "Wszystkie", StringComparison.Ordinal))
            list = list.Where(i => string.Equals(i.Type, type, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (string.IsNullOrWhiteSpace(query)) return list;
        // The query, and each item's Index and Name, go through KnrSearchText.Fold before an
        // ordinal substring test, so matching follows whatever Fold normalises.
        var folded = KnrSearchText.Fold(query);
        return list.Where(i => KnrSearchText.Fold(i.Index).Contains(folded, StringComparison.Ordinal)
            || KnrSearchText.Fold(i.Name).Contains(folded, StringComparison.Ordinal)).ToArray();
    }

    public static IReadOnlyList<string> CollectCysatorPaths(IEnumerable<string> filesAndFolders)
        => Cysator.Desktop.KnrLibrary.KnrLibraryWorkspace.CollectCysatorPaths(filesAndFolders);

    public bool ImportTable(IReadOnlyList<PriceListItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var document = Selected ?? CreateEmpty(PriceListQuarter.FromDate(DateTimeOffset.Now));
        // Table items are appended after the existing ones before Merge runs.
        var merged = PriceListCysatorSeed.Merge(document.Items.Concat(items));
        return Save(document.WithItems(merged));
    }

    public bool ReplaceItem(PriceListItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (Selected is null) return false;
        var replaced = false;
        // Swaps in the new item wherever an existing Id matches it. If no Id matched, the new item
        // is appended at the end.
        var list = Selected.Items.Select(existing =>
        {
            if (existing.Id != item.Id) return existing;
            replaced = true;
            return item;
        }).ToArray();
        if (!replaced) list = list.Concat(new[] { item }).ToArray();
        return Save(Selected.WithItems(list));
    }

    public bool CreateNextQuarter(IGusBdlTransport? transport, bool useGus)
    {
        // The source is the selection or, failing that, the newest document by year then quarter.
        // The draft always targets source.Quarter.Next().
        var source = Selected ?? _documents.OrderByDescending(d => d.Quarter.Year).ThenByDescending(d => d.Quarter.Quarter).FirstOrDefault();
        if (source is null)
        {
            LastError = "Brak cennika źródłowego — najpierw utwórz cennik z kosztorysów.";
            LastStatus = LastError;
            return false;
        }
        GusValorizationRecord? record = null;
        if (useGus)
        {
            if (transport is null)
            {
                // Only LastError is set here, so LastStatus still shows the previous message.
                LastError = "Brak transportu GUS.";
                return false;
            }
            var error = string.Empty;
            // Looks up valorization data for the target quarter. On failure no draft is created,
            // and the error becomes both LastError and LastStatus.
            if (!GusBdlLookup.TryValorization(transport, Settings, source.Quarter.Next(), DateTimeOffset.UtcNow, out record, out var settings, out error))
            {
                LastError = error;
                LastStatus = error;
                return false;
            }
            // Settings returned by the lookup are persisted before the draft is built. A failed
            // SaveSettings is ignored, and the draft is still created and saved.
            SaveSettings(settings);
        }
        var document = PriceListValorization.CreateDraft(source, source.Quarter.Next(), record, DateTimeOffset.UtcNow);
        return Save(document);
    }

    public bool ApproveSelected()
    {
        if (Selected is null) return false;
        // Any selected document is accepted, including one that is already approved, and it is
        // saved again with Approved status.
        return Save(Selected.WithStatus(PriceListStatus.Approved));
    }

    public bool RejectSelected()
    {
        // Only non-approved documents can be rejected; a null selection gets the same message.
        if (Selected is null || Selected.Status == PriceListStatus.Approved)
        {
            LastError = "Można odrzucić tylko wersję roboczą.";
            LastStatus = LastError;
            return false;
        }
        // Removes the document from the in-memory list only. The store is not called, so the file
        // remains and a later Load may list it again.
        _documents.RemoveAll(d => d.Id == Selected.Id);
        // Selection moves to the first remaining document, or to null if none remain.
        Selected = _documents.FirstOrDefault();
        LastStatus = "Odrzucono wersję roboczą (plik zostaje — popraw lub usuń ręcznie).";
        return true;
    }

    public IReadOnlyList<PriceListDiffRow> DiffAgainstPrevious()
    {
        if (Selected is null) return Array.Empty<PriceListDiffRow>();
        // Prefers the document named by PreviousDocumentId. Otherwise it takes an approved
        // document whose quarter label equals that of the previous quarter. If neither exists,
        // null is passed to Compare.
        var previous = _documents.FirstOrDefault(d => d.Id == Selected.PreviousDocumentId)
                       ?? _documents.FirstOrDefault(d => d.Id != Selected.Id && d.Quarter.Label == Selected.Quarter.Previous().Label && d.Status == PriceListStatus.Approved);
        return PriceListDiff.Compare(previous, Selected);
    }

    private void Upsert(PriceListDocument document)
    {
        _documents.RemoveAll(d => d.Id == document.Id);
        _documents.Add(document);
        // Sorts newest first: year descending, then quarter descending, so 2024 Q1 precedes 2023
        // Q4. List.Sort is unstable, so two documents for the same quarter may appear in either
        // order.
        _documents.Sort((a, b) =>
        {
            var cmp = b.Quarter.Year.CompareTo(a.Quarter.Year);
            return cmp != 0 ? cmp : b.Quarter.Quarter.CompareTo(a.Quarter.Quarter);
        });
    }
}
