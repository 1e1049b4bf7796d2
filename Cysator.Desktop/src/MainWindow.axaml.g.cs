using Avalonia.Controls;

namespace Cysator.Desktop;

public partial class MainWindow : global::Avalonia.Controls.Window
{
    private static readonly global::Avalonia.Media.IBrush ErrorBannerBrush = global::Cysator.Desktop.Themes.KtPalette.ErrorBanner;
    private static readonly global::Avalonia.Media.IBrush WarningBannerBrush = global::Cysator.Desktop.Themes.KtPalette.WarningBanner;
    private static readonly global::Avalonia.Media.IBrush WorkingOkBannerBrush = global::Cysator.Desktop.Themes.KtPalette.OkBanner;
    private static readonly global::Avalonia.Media.IBrush ElementRowBrush = global::Cysator.Desktop.Themes.KtPalette.ElementRow;
    private static readonly global::Avalonia.Media.IBrush PositionRowBrush = global::Cysator.Desktop.Themes.KtPalette.PositionRow;
    private static readonly global::Avalonia.Media.IBrush MeasurementRowBrush = global::Cysator.Desktop.Themes.KtPalette.MeasurementRow;
    private static readonly global::Avalonia.Media.IBrush ResourceLaborBrush = global::Cysator.Desktop.Themes.KtPalette.ResourceLabor;
    private static readonly global::Avalonia.Media.IBrush ResourceMaterialBrush = global::Cysator.Desktop.Themes.KtPalette.ResourceMaterial;
    private static readonly global::Avalonia.Media.IBrush ResourceEquipmentBrush = global::Cysator.Desktop.Themes.KtPalette.ResourceEquipment;
    private static readonly global::Avalonia.Media.IBrush ResourceFallbackBrush = global::Cysator.Desktop.Themes.KtPalette.ResourceFallback;
    /// <summary>
    /// Initialize the component by loading the XAML contents.
    /// </summary>
    /// <param name="loadXaml">
    /// Identify whether the XAML should be loaded by this call.
    /// </param>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(OpenFileButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(QuoteFromBillButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(QuoteFolderButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(RecentFilesMenu))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(OpenDocumentButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveDocumentButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveDocumentAsNewButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CreateWorkingButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveCysatorFileButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveStoredPdfButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveStoredExcelButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SharedKnrLibraryButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(BusyText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(AccountHeaderButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LicenseBanner))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LicenseBannerText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LicenseBannerButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UpdateBanner))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UpdateBannerText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UpdateInstallButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(WindowStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(LicenseNumberText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(MainWorkTabs))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewTab))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredPreviewStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredPreviewNoteText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredPreviewTools))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewCalcModeBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewVatRateBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewKpLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewKpRateBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewZLabel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewZRateBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewOverheadModeBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewUnitDecimalsBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PreviewApplyDzialBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(RecalcPreviewButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredExportModeBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CysatorExportKindBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredGridSearchBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CjIncludesOverheadsWarningText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(L2EditsExpander))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(L2ZestGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(L2NormGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionPreviewStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredPreviewBody))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredEstimateGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredEmptyState))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredEmptyOpenButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredPreviewSplitter))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredDetailPanels))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredOverheadsList))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionSummaryText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StoredTotalsList))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrTab))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrLibraryStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrAddFilesButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrAddFolderButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrAddManualButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrEditButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrDeleteButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrInsertButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrSearchBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrCatalogFilterBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrLibraryGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(KnrResourceGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListTab))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListSeedButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListSeedFolderButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListImportButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListNewQuarterButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListApproveButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListRejectButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListEditButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListUseL2Button))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(UserContributionButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListUseGusBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListGusKeyBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListHoursBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListFactorBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListSearchBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListTypeFilterBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListVersionGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListItemGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListSourceGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PriceListDiffGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderTab))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderVoivodeshipsBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderPeriodBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderLookbackBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderMaxDocsBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderAutonomyBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderRunButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderCancelButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderAcceptReviewButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderLetterButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderOpenManualButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderEstimateText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderProgressBar))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderProgressText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderCurrentText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderRunGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderReviewGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderManualGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderFetchedGrid))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderDropBorder))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(TenderLetterText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionTab))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ImportUserSummaryText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(BannerBorder))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(BannerText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(StatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(WorkingStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SkippedList))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(NonPozycjaList))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(DiagnosticFilterStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SourceDiagnosticGroups))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SemanticDiagnosticGroups))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(VatRateBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CalculateSessionButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionCalcStatusText))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionCalcList))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SessionReportBox))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SavePdfButton))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SaveExcelButton))]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        OpenFileButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("OpenFileButton");
        QuoteFromBillButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("QuoteFromBillButton");
        QuoteFolderButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("QuoteFolderButton");
        RecentFilesMenu = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RecentFilesMenu");
        OpenDocumentButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("OpenDocumentButton");
        SaveDocumentButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveDocumentButton");
        SaveDocumentAsNewButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveDocumentAsNewButton");
        CreateWorkingButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("CreateWorkingButton");
        SaveCysatorFileButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveCysatorFileButton");
        SaveStoredPdfButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveStoredPdfButton");
        SaveStoredExcelButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveStoredExcelButton");
        SharedKnrLibraryButton = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SharedKnrLibraryButton");
        BusyText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BusyText");
        AccountHeaderButton = nameScope?.Find<global::Avalonia.Controls.Button>("AccountHeaderButton");
        LicenseBanner = nameScope?.Find<global::Avalonia.Controls.Border>("LicenseBanner");
        LicenseBannerText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LicenseBannerText");
        LicenseBannerButton = nameScope?.Find<global::Avalonia.Controls.Button>("LicenseBannerButton");
        UpdateBanner = nameScope?.Find<global::Avalonia.Controls.Border>("UpdateBanner");
        UpdateBannerText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("UpdateBannerText");
        UpdateInstallButton = nameScope?.Find<global::Avalonia.Controls.Button>("UpdateInstallButton");
        WindowStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("WindowStatusText");
        LicenseNumberText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("LicenseNumberText");
        MainWorkTabs = nameScope?.Find<global::Avalonia.Controls.TabControl>("MainWorkTabs");
        PreviewTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("PreviewTab");
        StoredPreviewStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StoredPreviewStatusText");
        StoredPreviewNoteText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StoredPreviewNoteText");
        StoredPreviewTools = nameScope?.Find<global::Avalonia.Controls.WrapPanel>("StoredPreviewTools");
        PreviewCalcModeBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PreviewCalcModeBox");
        PreviewVatRateBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PreviewVatRateBox");
        PreviewKpLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PreviewKpLabel");
        PreviewKpRateBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PreviewKpRateBox");
        PreviewZLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PreviewZLabel");
        PreviewZRateBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PreviewZRateBox");
        PreviewOverheadModeBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PreviewOverheadModeBox");
        PreviewUnitDecimalsBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PreviewUnitDecimalsBox");
        PreviewApplyDzialBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("PreviewApplyDzialBox");
        RecalcPreviewButton = nameScope?.Find<global::Avalonia.Controls.Button>("RecalcPreviewButton");
        StoredExportModeBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("StoredExportModeBox");
        CysatorExportKindBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("CysatorExportKindBox");
        StoredGridSearchBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("StoredGridSearchBox");
        CjIncludesOverheadsWarningText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("CjIncludesOverheadsWarningText");
        L2EditsExpander = nameScope?.Find<global::Avalonia.Controls.Expander>("L2EditsExpander");
        L2ZestGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("L2ZestGrid");
        L2NormGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("L2NormGrid");
        SessionPreviewStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SessionPreviewStatusText");
        StoredPreviewBody = nameScope?.Find<global::Avalonia.Controls.Grid>("StoredPreviewBody");
        StoredEstimateGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("StoredEstimateGrid");
        StoredEmptyState = nameScope?.Find<global::Avalonia.Controls.Border>("StoredEmptyState");
        StoredEmptyOpenButton = nameScope?.Find<global::Avalonia.Controls.Button>("StoredEmptyOpenButton");
        StoredPreviewSplitter = nameScope?.Find<global::Avalonia.Controls.GridSplitter>("StoredPreviewSplitter");
        StoredDetailPanels = nameScope?.Find<global::Avalonia.Controls.Grid>("StoredDetailPanels");
        StoredOverheadsList = nameScope?.Find<global::Avalonia.Controls.DataGrid>("StoredOverheadsList");
        SessionSummaryText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SessionSummaryText");
        StoredTotalsList = nameScope?.Find<global::Avalonia.Controls.DataGrid>("StoredTotalsList");
        KnrTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("KnrTab");
        KnrLibraryStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("KnrLibraryStatusText");
        KnrAddFilesButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrAddFilesButton");
        KnrAddFolderButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrAddFolderButton");
        KnrAddManualButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrAddManualButton");
        KnrEditButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrEditButton");
        KnrDeleteButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrDeleteButton");
        KnrInsertButton = nameScope?.Find<global::Avalonia.Controls.Button>("KnrInsertButton");
        KnrSearchBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("KnrSearchBox");
        KnrCatalogFilterBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("KnrCatalogFilterBox");
        KnrLibraryGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("KnrLibraryGrid");
        KnrResourceGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("KnrResourceGrid");
        PriceListTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("PriceListTab");
        PriceListStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("PriceListStatusText");
        PriceListSeedButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListSeedButton");
        PriceListSeedFolderButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListSeedFolderButton");
        PriceListImportButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListImportButton");
        PriceListNewQuarterButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListNewQuarterButton");
        PriceListApproveButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListApproveButton");
        PriceListRejectButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListRejectButton");
        PriceListEditButton = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListEditButton");
        PriceListUseL2Button = nameScope?.Find<global::Avalonia.Controls.Button>("PriceListUseL2Button");
        UserContributionButton = nameScope?.Find<global::Avalonia.Controls.Button>("UserContributionButton");
        PriceListUseGusBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("PriceListUseGusBox");
        PriceListGusKeyBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PriceListGusKeyBox");
        PriceListHoursBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PriceListHoursBox");
        PriceListFactorBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PriceListFactorBox");
        PriceListSearchBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PriceListSearchBox");
        PriceListTypeFilterBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("PriceListTypeFilterBox");
        PriceListVersionGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("PriceListVersionGrid");
        PriceListItemGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("PriceListItemGrid");
        PriceListSourceGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("PriceListSourceGrid");
        PriceListDiffGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("PriceListDiffGrid");
        TenderTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("TenderTab");
        TenderStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("TenderStatusText");
        TenderVoivodeshipsBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("TenderVoivodeshipsBox");
        TenderPeriodBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("TenderPeriodBox");
        TenderLookbackBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("TenderLookbackBox");
        TenderMaxDocsBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("TenderMaxDocsBox");
        TenderAutonomyBox = nameScope?.Find<global::Avalonia.Controls.CheckBox>("TenderAutonomyBox");
        TenderRunButton = nameScope?.Find<global::Avalonia.Controls.Button>("TenderRunButton");
        TenderCancelButton = nameScope?.Find<global::Avalonia.Controls.Button>("TenderCancelButton");
        TenderAcceptReviewButton = nameScope?.Find<global::Avalonia.Controls.Button>("TenderAcceptReviewButton");
        TenderLetterButton = nameScope?.Find<global::Avalonia.Controls.Button>("TenderLetterButton");
        TenderOpenManualButton = nameScope?.Find<global::Avalonia.Controls.Button>("TenderOpenManualButton");
        TenderEstimateText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("TenderEstimateText");
        TenderProgressBar = nameScope?.Find<global::Avalonia.Controls.ProgressBar>("TenderProgressBar");
        TenderProgressText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("TenderProgressText");
        TenderCurrentText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("TenderCurrentText");
        TenderRunGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("TenderRunGrid");
        TenderReviewGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("TenderReviewGrid");
        TenderManualGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("TenderManualGrid");
        TenderFetchedGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("TenderFetchedGrid");
        TenderDropBorder = nameScope?.Find<global::Avalonia.Controls.Border>("TenderDropBorder");
        TenderLetterText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("TenderLetterText");
        SessionTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("SessionTab");
        ImportUserSummaryText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ImportUserSummaryText");
        BannerBorder = nameScope?.Find<global::Avalonia.Controls.Border>("BannerBorder");
        BannerText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BannerText");
        StatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatusText");
        WorkingStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("WorkingStatusText");
        SkippedList = nameScope?.Find<global::Avalonia.Controls.ListBox>("SkippedList");
        NonPozycjaList = nameScope?.Find<global::Avalonia.Controls.ListBox>("NonPozycjaList");
        DiagnosticFilterStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("DiagnosticFilterStatusText");
        SourceDiagnosticGroups = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("SourceDiagnosticGroups");
        SemanticDiagnosticGroups = nameScope?.Find<global::Avalonia.Controls.ItemsControl>("SemanticDiagnosticGroups");
        VatRateBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("VatRateBox");
        CalculateSessionButton = nameScope?.Find<global::Avalonia.Controls.Button>("CalculateSessionButton");
        SessionCalcStatusText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SessionCalcStatusText");
        SessionCalcList = nameScope?.Find<global::Avalonia.Controls.ListBox>("SessionCalcList");
        SessionReportBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("SessionReportBox");
        SavePdfButton = nameScope?.Find<global::Avalonia.Controls.Button>("SavePdfButton");
        SaveExcelButton = nameScope?.Find<global::Avalonia.Controls.Button>("SaveExcelButton");
    }
}
