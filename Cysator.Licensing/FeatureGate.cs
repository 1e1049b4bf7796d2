namespace Cysator.Licensing;

/// <summary>
/// Which licence state unlocks which feature. Demo only opens a CYSATOR file and browses it;
/// saving, editing, recalculation, export, price lists and libraries need a licence. An expired
/// licence is read-only: it still opens files and saved documents. A sealed session allows nothing.
/// </summary>
public static class FeatureGate
{
    public static bool Allows(LicenseState state, Feature feature) => state switch
    {
        LicenseState.Active or LicenseState.OfflineOk => true,
        LicenseState.Expired => feature is Feature.ImportReview or Feature.DocumentsOpen,
        LicenseState.Demo => feature is Feature.ImportReview,
        // Sealed and any value not listed allow nothing.
        _ => false,
    };

    /// <summary>Why the feature is refused in this state; empty when it is allowed.</summary>
    public static string RefusalMessage(LicenseState state, Feature feature)
    {
        if (Allows(state, feature))
            return string.Empty;
        var label = Label(feature);
        return state switch
        {
            LicenseState.Demo => $"{label} wymaga licencji. Wersja demo pozwala tylko otworzyć plik CYSATOR i przeglądać kosztorys.",
            LicenseState.Expired => $"Licencja wygasła albo minął czas offline — tryb tylko odczyt. {label} wymaga ważnej licencji.",
            _ => $"Sesja licencji jest zablokowana — funkcja niedostępna: {label}.",
        };
    }

    // Aliases share a value with the name listed here, so each action has one label.
    private static string Label(Feature feature) => feature switch
    {
        Feature.ImportReview => "Otwarcie pliku CYSATOR",
        Feature.DocumentsOpen => "Otwarcie zapisanego kosztorysu",
        Feature.DocumentSave => "Zapis kosztorysu",
        Feature.DocumentSaveAs => "Zapis kosztorysu jako nowego",
        Feature.WorkingEstimateCreation => "Utworzenie kopii roboczej",
        Feature.EnterEstimate or Feature.LocalWorkingEditing => "Edycja kosztorysu",
        Feature.CalculationL2ResourceEdits => "Edycja cen i norm nakładów",
        Feature.CalculationCalculate => "Przeliczenie kosztorysu",
        Feature.ExportPdf => "Eksport do PDF",
        Feature.ExportExcel => "Eksport do Excela",
        Feature.LocalPriceList => "Praca z cennikami",
        Feature.CatalogsAndInventory => "Edycja cenników",
        Feature.SharedPriceCatalog => "Wspólny cennik",
        Feature.LocalTenderSource => "Pobieranie cen z przetargów",
        Feature.ReadOnlyAuthoringSave => "Wkład do wspólnej bazy",
        Feature.LocalKnrCatalog => "Biblioteka KNR",
        Feature.SharedLibraries => "Przeglądanie wspólnych bibliotek KNR",
        Feature.WritingLibrary => "Zapis do biblioteki KNR",
        Feature.CompanyLibraryImport => "Pobranie do biblioteki KNR",
        _ => "Ta funkcja",
    };
}
