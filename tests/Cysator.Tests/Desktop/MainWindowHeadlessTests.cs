/*
 * Drives the desktop main window under Avalonia's headless platform. Each test starts a headless
 * session, builds the window over file stores rooted in a fresh test directory, and runs its steps
 * on the UI thread through session.Dispatch. Private handlers are reached by reflection and
 * invoked as a click would invoke them. Dispatcher.UIThread.RunJobs drains queued work so that
 * dialogs those handlers open appear in OwnedWindows before they are inspected. The licence comes
 * either from LicenseSession.ForTests or from a token signed here, and it decides whether a file
 * opens as a working copy and whether saving and approval are enabled.
 */
using System.Reflection;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Cysator.Desktop;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.Licensing;
using Cysator.Desktop.PriceDraft;
using Cysator.Desktop.PriceList;
using Cysator.Desktop.Tender;
using Cysator.Domain;
using Cysator.Licensing;
using Cysator.Persistence;
using Cysator.Tests.Licensing;

namespace Cysator.Tests.Desktop;

public class MainWindowHeadlessTests
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests)) looks up this static
    /// method to build the application, so its name and signature must stay as they are. Rendering
    /// uses Skia with headless drawing turned off.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Every store lives under the given directory (documents, the KNR library file, price lists
    /// and tender sources), so tests share no files. The shared price-list source is disabled, so
    /// the window makes no network calls.
    /// </summary>
    private static MainWindow NewWindow(string dir, LicenseSession license) => new(
        new FileSystemEstimateDocumentStore(Path.Combine(dir, "documents")),
        new FileSystemKnrLibraryStore(Path.Combine(dir, "knr-library.json")),
        new FileSystemPriceListStore(Path.Combine(dir, "price-lists")),
        new FileSystemTenderSourceStore(Path.Combine(dir, "zrodla")),
        new SharedPriceListWorkspace(new DisabledSharedPriceListSource()),
        license);

    /// <summary>A licence that allows work: a token for the test machine signed by a key made here, handed to
    /// the session as its public key (the program itself carries none).</summary>
    private static LicenseSession Licensed(string dir)
    {
        // A fresh P-256 key pair is made on each call. The token is signed with its private key,
        // and the session receives the matching public key from ExportSubjectPublicKeyInfo, so
        // only this call's token verifies.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var machine = new FixedMachineGuidSource("test-machine");
        var cache = new LicenseCacheStore(Path.Combine(dir, "license"));
        // The token's device hash is computed from the same fixed machine source that the session
        // is given, so the device check matches. The fixed clock passed below falls between the
        // token's issue and expiry times.
        cache.Save(new LicenseCacheRecord { Token = LicenseEvaluatorTests.Sign(key,
            $$"""{"license_id":"L-1","device_hash":"{{DeviceFingerprint.GetLocalHash(machine)}}","issued_at":"2026-10-01T00:00:00Z","valid_until":"2026-12-31T00:00:00Z","offline_grace_days":60}""") });
        return new LicenseSession(cache, machine, new FixedLicenseClock(new DateTimeOffset(2026, 10, 29, 12, 0, 0, TimeSpan.Zero)),
            key.ExportSubjectPublicKeyInfo(), () => SharedPriceListSettings.Disabled);
    }

    /// <summary>
    /// Invokes a private instance method by name and returns its result; async handlers return a
    /// Task for the caller to cast. Because of the null-forgiving lookup, a renamed method throws
    /// here instead of being skipped.
    /// </summary>
    private static object? Call(MainWindow window, string method, params object?[] args) =>
        typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, args);

    [Fact]
    public async Task Main_window_from_its_XAML_opens_an_estimate_file_to_the_stored_grid_in_demo()
    {
        // Two extra positions are spliced in before the resource dictionary section, giving the
        // first element four positions.
        var dir = TestDirectory.Create();
        // Four positions: the demo shows the amounts of the first three only.
        var text = TestEstimateFile.Text.Replace("[RMS ZEST 1]",
            "[POZYCJA]\r\nid=3\r\nna=Gruntowanie\r\nob=20\r\njm=m2\r\ncj=3,00\r\n[POZYCJA]\r\nid=4\r\nna=Listwy\r\nob=10\r\njm=m\r\ncj=7,50\r\n[RMS ZEST 1]");
        var path = Path.Combine(dir, "kosztorys.cysator");
        File.WriteAllBytes(path, TestEstimateFile.Bytes(text));

        using var session = HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests));
        await session.Dispatch(async () =>
        {
            var window = NewWindow(dir, LicenseSession.ForTests(LicenseState.Demo));
            window.Show();
            Assert.True(window.LicenseBanner.IsVisible);
            Assert.False(window.SaveDocumentButton.IsEnabled);

            var open = typeof(MainWindow).GetMethod("RunOpenFileAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // In demo the file opens for browsing; no working copy is made.
            Assert.False(await (Task<bool>)open.Invoke(window, [path])!);

            // The grid shows the expanded tree as rows, the element first.
            var element = ((IEnumerable<StoredEstimateGridRow>)window.StoredEstimateGrid.ItemsSource!).First();
            Assert.Equal("Roboty wykończeniowe", element.Description);
            var positions = element.Children.Where(r => r.Kind == StoredEstimateRowKind.Position).ToArray();
            Assert.Equal(4, positions.Length);
            Assert.Equal(TestEstimateFile.FirstPositionName, positions[0].Description);
            Assert.Contains(positions[0].Children, r => r.Kind == StoredEstimateRowKind.Resource);
            // The first and fourth positions sit on either side of the demo limit, so the limit is
            // checked from both sides. Every total row also shows the dash placeholder.
            Assert.NotEqual("—", positions[0].UnitPrice.Text);
            Assert.Equal("—", positions[3].UnitPrice.Text);
            Assert.All((IEnumerable<StoredTotalDisplayRow>)window.StoredTotalsList.ItemsSource!, row => Assert.Equal("—", row.Raw));
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Price_list_draft_can_be_approved_on_the_price_list_tab()
    {
        var dir = TestDirectory.Create();
        var store = new FileSystemPriceListStore(Path.Combine(dir, "price-lists"));
        // An empty price list for one quarter is created before the window exists. The window
        // loads it on Show, and with the signed licence both decision buttons are expected to be
        // enabled.
        Assert.True(new PriceListWorkspace(store).CreateEmpty(new PriceListQuarter(2026, 4)) is not null);

        using var session = HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests));
        await session.Dispatch(() =>
        {
            var window = NewWindow(dir, Licensed(dir));
            window.Show();
            Assert.True(window.PriceListApproveButton.IsEnabled);
            Assert.True(window.PriceListRejectButton.IsEnabled);

            // The handler is called directly with a null sender. Afterwards the grid holds a
            // single version, now Approved, and the approve button is off.
            Call(window, "OnPriceListApproveClick", null, new RoutedEventArgs());

            var approved = Assert.Single(((IEnumerable<PriceListVersionRow>)window.PriceListVersionGrid.ItemsSource!));
            Assert.Equal(PriceListStatus.Approved, approved.Document.Status);
            Assert.False(window.PriceListApproveButton.IsEnabled);
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Folder_quote_asks_the_rates_with_the_hint_of_the_readable_bills_when_one_is_damaged()
    {
        // This readable bill mentions an 8 % VAT rate; below it is paired with a damaged PDF that
        // cannot be read.
        var bill = Tender.TenderDocumentTests.Pdf(null, [(50, "Przedmiar robot, stawka VAT 8%")]);
        using var session = HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests));
        await session.Dispatch(async () =>
        {
            var window = NewWindow(TestDirectory.Create(), LicenseSession.ForTests(LicenseState.Demo));
            window.Show();
            // AskQuoteVatAsync returns a pending task while its dialog is open. RunJobs lets the
            // dialog appear so it can be checked, and closing it without confirming completes the
            // task with null.
            var ask = (Task<QuoteAsk?>)Call(window, "AskQuoteVatAsync",
                new List<PrzedmiarBatchQuote.PdfFile> { new("uszkodzony.pdf", "%PDF-1.4 uszkodzony"u8.ToArray()), new("przedmiar.pdf", bill) }, "folder")!;
            Dispatcher.UIThread.RunJobs();

            var dialog = Assert.IsType<QuoteVatWindow>(Assert.Single(window.OwnedWindows));
            Assert.Equal("8", dialog.RateBox.Text);
            dialog.Close();
            Assert.Null(await ask);
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Price_proposal_puts_the_median_of_the_chosen_material_lines_on_the_position_material()
    {
        var dir = TestDirectory.Create();
        var path = Path.Combine(dir, "kosztorys.cysator");
        File.WriteAllBytes(path, TestEstimateFile.Bytes());
        using var session = HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests));
        await session.Dispatch(async () =>
        {
            var window = NewWindow(dir, Licensed(dir));
            window.Show();
            // The private flag is set through reflection before the file is opened. With the
            // signed licence, RunOpenFileAsync returns true here, unlike the demo case where no
            // working copy is made.
            typeof(MainWindow).GetField("_skipNextCatalogFill", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, true);
            Assert.True(await (Task<bool>)Call(window, "RunOpenFileAsync", path)!);
            window.StoredEstimateGrid.SelectedItem = ((IEnumerable<StoredEstimateGridRow>)window.StoredEstimateGrid.ItemsSource!)
                .First(r => r.Kind == StoredEstimateRowKind.Position);

            // Opens the draft dialog for the selected position; RunJobs lets it appear as the
            // window's only owned window.
            Call(window, "OnRmsDraftClick", null, new RoutedEventArgs());
            Dispatcher.UIThread.RunJobs();
            var dialog = Assert.IsType<RmsDraftWindow>(Assert.Single(window.OwnedWindows));
            // Three offer lines replace the dialog's rows: 2.10 and 1.90 of kind M, with 40 of
            // kind R between them. The first and third rows are toggled before Apply. The
            // material's price is then expected as 2,10, and the estimate counts as changed, so
            // saving becomes enabled.
            RmsDraftRow[] rows = [.. new[] { 2.10m, 40m, 1.90m }.Select((price, i) => new RmsDraftRow(
                new RmsDraftLine(i == 1 ? RmsDraftKind.R : RmsDraftKind.M, "Zaprawa", "kg", price, "https://sklep.example/" + i, "Oferta")))];
            typeof(RmsDraftWindow).GetField("_rows", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(dialog, rows);
            rows[0].Toggle();
            rows[2].Toggle();
            typeof(RmsDraftWindow).GetMethod("OnApplyClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(dialog, [null, new RoutedEventArgs()]);
            Dispatcher.UIThread.RunJobs();

            var material = ((IEnumerable<StoredEstimateGridRow>)window.StoredEstimateGrid.ItemsSource!)
                .First(r => r.Kind == StoredEstimateRowKind.Resource && r.Description.Contains("Zaprawa tynkarska"));
            Assert.Equal("2,10", material.UnitPrice.Text);
            Assert.True(window.SaveDocumentButton.IsEnabled);
            window.Close();
            return true;
        }, CancellationToken.None);
    }
}
