namespace Cysator.Licensing;

/// <summary>
/// A licence-gated action. The desktop code names features in two generations; where two names
/// stand for the same action the later one is an alias with the same value, so both gate alike.
/// </summary>
public enum Feature
{
    // Opening an estimate file and browsing it.
    ImportReview,
    ImportCysator = ImportReview,

    // Opening a document saved earlier.
    DocumentsOpen,
    OpenDocument = DocumentsOpen,

    DocumentSave,
    SaveDocument = DocumentSave,
    DocumentSaveAs,
    SaveDocumentAsNew = DocumentSaveAs,

    WorkingEstimateCreation,
    CreateWorking = WorkingEstimateCreation,
    EnterEstimate,
    LocalWorkingEditing,
    CalculationL2ResourceEdits,

    CalculationCalculate,
    CalculateEstimate = CalculationCalculate,

    ExportPdf,
    ExportExcel,

    LocalPriceList,
    PriceList = LocalPriceList,
    CatalogsAndInventory,
    SharedPriceCatalog,
    LocalTenderSource,
    ReadOnlyAuthoringSave,

    LocalKnrCatalog,
    KnrCatalogLocal = LocalKnrCatalog,
    SharedLibraries,
    WritingLibrary,
    CompanyLibraryImport,
}
