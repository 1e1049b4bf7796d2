using Cysator.Persistence;
using Avalonia;

namespace Cysator.Desktop;

/// <summary>
/// Diagnostic-only: constructs a throwaway <see cref="MainWindow"/> that is never shown, so that an
/// exception thrown during its construction can be reported instead of ending the process.
/// </summary>
internal static class MainWindowStartupProbe
{
    /// <summary>
    /// Returns the flattened exception chain, or <c>null</c> if construction completed.
    /// </summary>
    public static string? TryConstruct(
        IEstimateDocumentStore store,
        IKnrLibraryStore? knrLibraryStore = null,
        IPriceListStore? priceListStore = null,
        ITenderSourceStore? tenderStore = null)
    {
        // A null document store is a caller error and throws rather than being reported as a
        // construction failure.
        ArgumentNullException.ThrowIfNull(store);
        try
        {
            // The window needs a configured Avalonia application; set one up only if none exists yet.
            if (Application.Current is null)
            {
                Program.BuildAvaloniaApp().SetupWithoutStarting();
            }
            // The shared price list is always built over a disabled source, so the probe never
            // reaches a shared workspace.
            var sharedPriceList = new Cysator.Desktop.PriceList.SharedPriceListWorkspace(
                new DisabledSharedPriceListSource());
            // Stores not passed in use the desktop's default file locations.
            IKnrLibraryStore libraryStore = knrLibraryStore
                ?? new FileSystemKnrLibraryStore(Cysator.Desktop.KnrLibrary.KnrLibraryWorkspace.DefaultLibraryFilePath);
            IPriceListStore priceStore = priceListStore
                ?? new FileSystemPriceListStore(Cysator.Desktop.PriceList.PriceListWorkspace.DefaultDirectory);
            ITenderSourceStore tenderSourceStore = tenderStore
                ?? new FileSystemTenderSourceStore(Cysator.Desktop.Tender.TenderWorkspace.DefaultDirectory);

            // The window is discarded unshown; only whether its constructor throws matters. The
            // licence session is fixed to the sealed state so the result does not depend on the
            // machine's licence.
            _ = new MainWindow(
                store,
                libraryStore,
                priceStore,
                tenderSourceStore,
                sharedPriceList,
                Cysator.Desktop.Licensing.LicenseSession.ForTests(Cysator.Licensing.LicenseState.Sealed));
            return null;
        }
        catch (Exception ex)
        {
            // Any construction failure, including one from the default stores, becomes a string
            // for the report instead of propagating.
            return Flatten(ex);
        }
    }

    private static string Flatten(Exception ex)
    {
        var parts = new List<string>();
        // Walks InnerException only, outermost first; an AggregateException's other inner
        // exceptions are not listed.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            parts.Add($"{current.GetType().FullName}: {current.Message}");
        }
        // Example: "System.InvalidOperationException: x -> System.IO.IOException: y".
        return string.Join(" -> ", parts);
    }
}
