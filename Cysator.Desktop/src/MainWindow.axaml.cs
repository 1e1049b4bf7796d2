using System.Net.Http.Headers;
using Cysator.Calculation;
using Cysator.Desktop.Documents;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.KnrLibrary;
using Cysator.Desktop.Licensing;
using Cysator.Desktop.PriceList;
using Cysator.Desktop.Tender;
using Cysator.Desktop.Updates;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;
using Cysator.Reporting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Cysator.Desktop;

public partial class MainWindow : Window
{
    private readonly DocumentWorkspace _documents;
    private readonly KnrLibraryWorkspace _knrLibrary;
    private readonly PriceListWorkspace _priceList;
    private readonly SharedPriceListWorkspace _sharedPrices;
    private readonly TenderWorkspace _tenders;

    private readonly LicenseSession _license;

    private bool _openInProgress;     // re-entrancy guard for the async open

    /// <summary>
    /// Lets one document load skip the catalogue price fill without turning it off for later loads.
    /// </summary>
    private bool _skipNextCatalogFill; // suppress the bill-price catalogue fill

    private bool _saveInProgress;     // re-entrancy guard for the async save

    /// <summary>
    /// Without this flag the close guard would intercept the close that Save &amp; close itself
    /// raises.
    /// </summary>
    private bool _closeConfirmed;     // set on Save & close so the guard lets it go

    // Session calculation state.
    private SessionCalculationView? _sessionCalculation;
    /// <summary>
    /// The working estimate the session calculation was computed from, kept alongside the view and
    /// its timestamp.
    /// </summary>
    private WorkingEstimate? _sessionCalculationWorking;
    private DateTimeOffset _sessionCalculatedAt;
    /// <summary>
    /// Marks the session result as out of date without discarding it, so the last calculation stays
    /// visible until it is recalculated.
    /// </summary>
    private bool _sessionCalculationStale;

    private bool _syncingRates;       // re-entrancy guard for the rate PropertyChanged
    /// <summary>
    /// Compared against the current source to tell whether the markup results still belong to it.
    /// </summary>
    private SourceEstimate? _markupSource; // the source the markup results were computed for
    private bool _suppressRateClear;

    // L2 edit state: the opened source estimate and the working estimate the editor mutates.
    private SourceEstimate? _l2EditSource;
    /// <summary>
    /// The editor mutates this working estimate, while the source estimate above stays as it was
    /// opened.
    /// </summary>
    private WorkingEstimate? _l2EditWorking;


    private bool _syncingKnrFilter;     // catalog-filter ComboBox sync guard

    private bool _syncingPriceList;

    // The Tender tab's run state. One run at a time; the CancellationTokenSource
    // backs the Cancel button; _tenderRunning gates the single Run button.
    private CancellationTokenSource? _tenderRunCts;
    private bool _tenderRunning;

    // The update check and its banner.
    private VelopackUpdateService? _updates;
    private bool _updateApplyInProgress;

    /// <summary>
    /// Each shorter constructor adds the next default file-system store and forwards, so a test can
    /// swap any leading store and keep defaults for the rest.
    /// </summary>
    public MainWindow() : this(
        new FileSystemEstimateDocumentStore(DocumentWorkspace.DefaultStoreRoot))
    {
    }

    public MainWindow(IEstimateDocumentStore documentStore)
        : this(documentStore, new FileSystemKnrLibraryStore(
                   KnrLibraryWorkspace.DefaultLibraryFilePath))
    {
    }

    public MainWindow(
        IEstimateDocumentStore documentStore,
        IKnrLibraryStore knrLibraryStore)
        : this(documentStore, knrLibraryStore, new FileSystemPriceListStore(
                   PriceListWorkspace.DefaultDirectory))
    {
    }

    /// <summary>
    /// This overload is the last one shown; it adds the tender source store and forwards to the
    /// constructor that takes all of them.
    /// </summary>
    public MainWindow(
        IEstimateDocumentStore documentStore,
        IKnrLibraryStore knrLibraryStore,
        IPriceListStore priceListStore)
        : this(documentStore, knrLibraryStore, priceListStore,
               new FileSystemTenderSourceStore(TenderWorkspace.DefaultDirectory))
    {
    }
}
