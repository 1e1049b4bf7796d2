using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Cysator.Desktop;
using Cysator.Desktop.ImportViewer;
using Cysator.Desktop.Licensing;
using Cysator.Desktop.PriceList;
using Cysator.Licensing;
using Cysator.Persistence;

namespace Cysator.Tests.Desktop;

public class MainWindowHeadlessTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [Fact]
    public async Task Main_window_from_its_XAML_opens_an_estimate_file_to_the_stored_grid_in_demo()
    {
        var dir = TestDirectory.Create();
        // Four positions: the demo shows the amounts of the first three only.
        var text = TestEstimateFile.Text.Replace("[RMS ZEST 1]",
            "[POZYCJA]\r\nid=3\r\nna=Gruntowanie\r\nob=20\r\njm=m2\r\ncj=3,00\r\n[POZYCJA]\r\nid=4\r\nna=Listwy\r\nob=10\r\njm=m\r\ncj=7,50\r\n[RMS ZEST 1]");
        var path = Path.Combine(dir, "kosztorys.cysator");
        File.WriteAllBytes(path, TestEstimateFile.Bytes(text));

        using var session = HeadlessUnitTestSession.StartNew(typeof(MainWindowHeadlessTests));
        await session.Dispatch(async () =>
        {
            var window = new MainWindow(
                new FileSystemEstimateDocumentStore(Path.Combine(dir, "documents")),
                new FileSystemKnrLibraryStore(Path.Combine(dir, "knr-library.json")),
                new FileSystemPriceListStore(Path.Combine(dir, "price-lists")),
                new FileSystemTenderSourceStore(Path.Combine(dir, "zrodla")),
                new SharedPriceListWorkspace(new DisabledSharedPriceListSource()),
                LicenseSession.ForTests(LicenseState.Demo));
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
            Assert.NotEqual("—", positions[0].UnitPrice.Text);
            Assert.Equal("—", positions[3].UnitPrice.Text);
            Assert.All((IEnumerable<StoredTotalDisplayRow>)window.StoredTotalsList.ItemsSource!, row => Assert.Equal("—", row.Raw));
            window.Close();
            return true;
        }, CancellationToken.None);
    }
}
