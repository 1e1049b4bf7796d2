/*
 * Presentation models for the grid that shows values read from a file. StoredDisplayValue holds
 * one formatted number with its parse state, plus the font style and brush the grid binds to. Its
 * factories format through CysatorPolishNumberFormat, and out-of-range slots map to the shared
 * Empty value. StoredEstimateGridRow holds a row's file values, the session's edit and draft
 * state, and session-calculated values, and derives background brushes and tooltips from them.
 * WithLicenseMask produces a copy with the monetary cells replaced by a dash.
 */
using Avalonia;
using Avalonia.Media;
using Cysator.Domain;
using Cysator.Desktop.Themes;

namespace Cysator.Desktop.ImportViewer;

/// <summary>Liczba ze stanem rozbioru pliku — kursywa, gdy nie da się odczytać liczby.</summary>
public sealed class StoredDisplayValue
{
    /// <summary>
    /// Both brushes are read from KtPalette once, when the type is first used, and are shared by
    /// every instance.
    /// </summary>
    private static readonly IBrush ParsedBrush =
        Cysator.Desktop.Themes.KtPalette.ParsedText;

    private static readonly IBrush UnparsedBrush =
        Cysator.Desktop.Themes.KtPalette.UnparsedText;

    public StoredDisplayValue(string text, bool isUnparsed, bool isExpression = false)
    {
        // Null text becomes empty, so Text is never null and the length checks below are always
        // valid.
        Text = text ?? string.Empty;
        // Empty text can be neither an expression nor unparsed, and expression wins over unparsed,
        // so each value is exactly one of plain, expression or unparsed. Example: ("x",
        // isUnparsed: true, isExpression: true) gives IsExpression true and IsUnparsed false.
        IsExpression = isExpression && Text.Length > 0;
        IsUnparsed = isUnparsed && Text.Length > 0 && !IsExpression;
        // Only unparsed values are italic and use the unparsed brush; expressions look like parsed
        // numbers.
        FontStyle = IsUnparsed ? FontStyle.Italic : FontStyle.Normal;
        Foreground = IsUnparsed ? UnparsedBrush : ParsedBrush;
    }

    /// <summary>Wartość wyliczona z wyrażenia — wprost w podglądzie, nie jako szkic edycji.</summary>
    public static StoredDisplayValue FromExpression(string formatted)
    {
        return new StoredDisplayValue(formatted, isUnparsed: false, isExpression: true);
    }

    /// <summary>
    /// One shared instance fills every missing cell; sharing works because the value has no
    /// setters.
    /// </summary>
    public static readonly StoredDisplayValue Empty =
        new StoredDisplayValue(string.Empty, isUnparsed: false);

    public static StoredDisplayValue From(
        CysatorStoredNumberField field,
        int decimals = 2)
    {
        var (text, unparsed) = CysatorPolishNumberFormat.Display(field, decimals);
        return new StoredDisplayValue(text, unparsed);
    }

    public static StoredDisplayValue FromRaw(string? raw, int decimals = 2)
    {
        var (text, unparsed) = CysatorPolishNumberFormat.DisplayRaw(raw, decimals);
        return new StoredDisplayValue(text, unparsed);
    }

    public static StoredDisplayValue FromSlot(
        CysatorStoredNumberVector vector,
        int index,
        int decimals = 2)
    {
        // Casting to uint turns a negative index into a huge number, so one comparison rejects
        // both negatives and indexes past the end. Example: -1 becomes 4294967295, and an empty
        // cell is shown instead of an exception.
        if ((uint)index >= vector.Numbers.Count)
            return Empty;
        return From(vector.Numbers[index], decimals);
    }

    public string Text { get; }

    public bool IsUnparsed { get; }

    public bool IsExpression { get; }

    public FontStyle FontStyle { get; }

    public IBrush Foreground { get; }
}

/// <summary>Wiersz widoku odczytanych wartości. Zapis do pliku wyłączony; kolumny K1/K2/K3 oraz opis, jm, ilość.</summary>
public sealed class StoredEstimateGridRow
{
    /// <summary>
    /// Null display values become StoredDisplayValue.Empty and null source strings become empty.
    /// The only members that can stay null are WorkingLineId, QuantityCurrentRaw and
    /// UnitPriceCurrentRaw. The two edit texts fall back to the displayed quantity and unit price
    /// text.
    /// </summary>
    public StoredEstimateGridRow(
        StoredEstimateRowKind kind,
        string styleClass,
        string lp,
        string fileId,
        string basis,
        string description,
        string unit,
        StoredDisplayValue quantity,
        StoredDisplayValue norm,
        StoredDisplayValue unitPrice,
        StoredDisplayValue labor,
        StoredDisplayValue material,
        StoredDisplayValue equipment,
        StoredDisplayValue value,
        string tooltip,
        int indentLevel,
        IReadOnlyList<StoredEstimateGridRow>? children = null,
        Guid? workingLineId = null,
        bool canEdit = false,
        bool isDescriptionDirty = false,
        bool isUnitDirty = false,
        bool isQuantityDirty = false,
        string? descriptionSource = null,
        string? unitSource = null,
        string? quantitySource = null,
        string? quantityEditText = null,
        string? quantityCurrentRaw = null,
        StoredDisplayValue? calculated = null,
        StoredDisplayValue? difference = null,
        bool hasSessionDifference = false,
        bool sessionStale = false,
        string? sessionTooltip = null,
        StoredDisplayValue? kp = null,
        StoredDisplayValue? z = null,
        StoredDisplayValue? sessionLabor = null,
        StoredDisplayValue? sessionMaterial = null,
        StoredDisplayValue? sessionEquipment = null,
        StoredDisplayValue? sessionKp = null,
        StoredDisplayValue? sessionZ = null,
        StoredDisplayValue? sessionCj = null,
        bool isUnitPriceDirty = false,
        string? unitPriceSource = null,
        string? unitPriceEditText = null,
        string? unitPriceCurrentRaw = null)
    {
        Kind = kind;
        StyleClass = styleClass;
        Lp = lp;
        FileId = fileId ?? string.Empty;
        Basis = basis;
        Description = description;
        Unit = unit;
        Quantity = quantity;
        Norm = norm;
        UnitPrice = unitPrice;
        Labor = labor;
        Material = material;
        Equipment = equipment;
        Value = value;
        Tooltip = tooltip;
        IndentLevel = indentLevel;
        // Children are copied into a new array, so later changes to the caller's list do not reach
        // the row, and HasChildren is fixed at construction.
        Children = (children ?? Array.Empty<StoredEstimateGridRow>()).ToArray();
        HasChildren = Children.Count > 0;
        // Every new row starts expanded, with the glyph shown only when it has children.
        // IsExpanded and ExpandGlyph are the only settable members, and this class does not keep
        // them in step with each other.
        IsExpanded = true;
        ExpandGlyph = HasChildren ? "▾" : string.Empty;
        // Each indent level shifts the description 16 units right; level 2 gives a left margin of
        // 32.
        DescriptionMargin = new Thickness(IndentLevel * 16.0, 0, 0, 0);
        WorkingLineId = workingLineId;
        CanEdit = canEdit;
        IsDescriptionDirty = isDescriptionDirty;
        IsUnitDirty = isUnitDirty;
        IsQuantityDirty = isQuantityDirty;
        DescriptionSource = descriptionSource ?? string.Empty;
        UnitSource = unitSource ?? string.Empty;
        QuantitySource = quantitySource ?? string.Empty;
        QuantityEditText = quantityEditText ?? quantity.Text;
        QuantityCurrentRaw = quantityCurrentRaw;
        Calculated = calculated ?? StoredDisplayValue.Empty;
        Difference = difference ?? StoredDisplayValue.Empty;
        HasSessionDifference = hasSessionDifference;
        SessionStale = sessionStale;
        SessionTooltip = sessionTooltip ?? string.Empty;
        Kp = kp ?? StoredDisplayValue.Empty;
        Z = z ?? StoredDisplayValue.Empty;
        SessionLabor = sessionLabor ?? StoredDisplayValue.Empty;
        SessionMaterial = sessionMaterial ?? StoredDisplayValue.Empty;
        SessionEquipment = sessionEquipment ?? StoredDisplayValue.Empty;
        SessionKp = sessionKp ?? StoredDisplayValue.Empty;
        SessionZ = sessionZ ?? StoredDisplayValue.Empty;
        SessionCj = sessionCj ?? StoredDisplayValue.Empty;
        IsUnitPriceDirty = isUnitPriceDirty;
        UnitPriceSource = unitPriceSource ?? string.Empty;
        UnitPriceEditText = unitPriceEditText ?? unitPrice.Text;
        UnitPriceCurrentRaw = unitPriceCurrentRaw;
    }

    /// <summary>Kopia wiersza z zamaskowanymi kolumnami kwot.</summary>
    public StoredEstimateGridRow WithLicenseMask(bool hideMonetary, bool canEdit, IReadOnlyList<StoredEstimateGridRow>? children = null)
    {
        // One dash value is used for every masked cell; it is null when not masking, so "masked ??
        // X" keeps the original value.
        var masked = hideMonetary ? new StoredDisplayValue("—", isUnparsed: false) : null;
        // The copy keeps Quantity, Norm and all text fields. It replaces the price, R/M/S, value,
        // Kp/Z and every session amount with the dash, and clears HasSessionDifference so no
        // highlight hints at hidden numbers. masked is non-null whenever hideMonetary is true.
        // Children are taken as given, or kept unchanged when null, so nested rows are not masked
        // by this call. Building through the constructor resets IsExpanded to true.
        return new StoredEstimateGridRow(
            Kind,
            StyleClass,
            Lp,
            FileId,
            Basis,
            Description,
            Unit,
            Quantity,
            Norm,
            unitPrice: masked ?? UnitPrice,
            labor: masked ?? Labor,
            material: masked ?? Material,
            equipment: masked ?? Equipment,
            value: masked ?? Value,
            Tooltip,
            IndentLevel,
            children ?? Children,
            WorkingLineId,
            canEdit,
            IsDescriptionDirty,
            IsUnitDirty,
            IsQuantityDirty,
            DescriptionSource,
            UnitSource,
            QuantitySource,
            QuantityEditText,
            QuantityCurrentRaw,
            calculated: hideMonetary ? masked : Calculated,
            difference: hideMonetary ? masked : Difference,
            hasSessionDifference: !hideMonetary && HasSessionDifference,
            sessionStale: SessionStale,
            sessionTooltip: SessionTooltip,
            kp: hideMonetary ? masked : Kp,
            z: hideMonetary ? masked : Z,
            sessionLabor: hideMonetary ? masked : SessionLabor,
            sessionMaterial: hideMonetary ? masked : SessionMaterial,
            sessionEquipment: hideMonetary ? masked : SessionEquipment,
            sessionKp: hideMonetary ? masked : SessionKp,
            sessionZ: hideMonetary ? masked : SessionZ,
            sessionCj: hideMonetary ? masked : SessionCj,
            IsUnitPriceDirty,
            UnitPriceSource,
            hideMonetary ? masked!.Text : UnitPriceEditText,
            UnitPriceCurrentRaw);
    }

    public StoredEstimateRowKind Kind { get; }

    public string StyleClass { get; }

    public string Lp { get; }

    public string FileId { get; }

    public string Basis { get; }

    public string Description { get; }

    public string Unit { get; }

    public StoredDisplayValue Quantity { get; }

    public StoredDisplayValue Norm { get; }

    public StoredDisplayValue UnitPrice { get; }

    public StoredDisplayValue Labor { get; }

    public StoredDisplayValue Material { get; }

    public StoredDisplayValue Equipment { get; }

    public StoredDisplayValue Value { get; }

    public StoredDisplayValue Kp { get; }

    public StoredDisplayValue Z { get; }

    public StoredDisplayValue SessionLabor { get; }

    public StoredDisplayValue SessionMaterial { get; }

    public StoredDisplayValue SessionEquipment { get; }

    public StoredDisplayValue SessionKp { get; }

    public StoredDisplayValue SessionZ { get; }

    public StoredDisplayValue SessionCj { get; }

    public string Tooltip { get; }

    public int IndentLevel { get; }

    public Thickness DescriptionMargin { get; }

    public IReadOnlyList<StoredEstimateGridRow> Children { get; }

    public bool HasChildren { get; }

    public bool IsExpanded { get; set; }

    public string ExpandGlyph { get; set; }

    /// <summary>
    /// Measurement rows are italic as whole rows, independent of the per-cell parse state in
    /// StoredDisplayValue.
    /// </summary>
    public bool IsItalic => Kind == StoredEstimateRowKind.Measurement;

    public Guid? WorkingLineId { get; }

    public bool CanEdit { get; }

    public bool IsReadOnly => !CanEdit;

    public bool IsDescriptionDirty { get; }

    public bool IsUnitDirty { get; }

    public bool IsQuantityDirty { get; }

    public bool IsUnitPriceDirty { get; }

    public string UnitPriceSource { get; }

    public string UnitPriceEditText { get; }

    public string? UnitPriceCurrentRaw { get; }

    public string DescriptionSource { get; }

    public string UnitSource { get; }

    public string QuantitySource { get; }

    public string QuantityEditText { get; }

    public string? QuantityCurrentRaw { get; }

    public StoredDisplayValue Calculated { get; }

    public StoredDisplayValue Difference { get; }

    public bool HasSessionDifference { get; }

    /// <summary>Obliczenie istnieje, ale szkic użytkownika zmienił założenia kosztu linii.</summary>
    public bool SessionStale { get; }

    public string SessionTooltip { get; }

    /// <summary>
    /// A session difference outranks staleness; with neither, the cell is transparent.
    /// </summary>
    public IBrush SessionBackground =>
        HasSessionDifference
            ? _differenceBrush
            : (SessionStale ? _staleBrush : _clearCellBrush);

    /// <summary>
    /// With no session tooltip, the calculated value's text is shown instead, which is empty when
    /// nothing was calculated.
    /// </summary>
    public string SessionCellTooltip =>
        SessionTooltip.Length > 0
            ? SessionTooltip
            : Calculated.Text;

    /// <summary>
    /// The cell brushes are static and read from KtPalette once for all rows.
    /// </summary>
    private static readonly IBrush _dirtyCellBrush =
        Cysator.Desktop.Themes.KtPalette.DirtyCell;

    private static readonly IBrush _differenceBrush =
        Cysator.Desktop.Themes.KtPalette.DifferenceCell;

    private static readonly IBrush _staleBrush =
        Cysator.Desktop.Themes.KtPalette.StaleCell;

    private static readonly IBrush _clearCellBrush = Brushes.Transparent;

    public IBrush DescriptionBackground => CellBackground(IsDescriptionDirty);

    public IBrush UnitBackground => CellBackground(IsUnitDirty);

    public IBrush QuantityBackground => CellBackground(IsQuantityDirty);

    public IBrush UnitPriceBackground => CellBackground(IsUnitPriceDirty);

    public string UnitPriceEditTooltip => SourceTooltip(IsUnitPriceDirty, UnitPriceSource, UnitPriceEditText);

    public string DescriptionEditTooltip => SourceTooltip(IsDescriptionDirty, DescriptionSource, Description);

    public string UnitEditTooltip => SourceTooltip(IsUnitDirty, UnitSource, Unit);

    public string QuantityEditTooltip => SourceTooltip(IsQuantityDirty, QuantitySource, QuantityEditText);

    /// <summary>
    /// Each editable cell is tinted only while its own dirty flag is set.
    /// </summary>
    private static IBrush CellBackground(bool dirty) => dirty ? _dirtyCellBrush : _clearCellBrush;

    /// <summary>
    /// The source is shown only for a dirty field with a known source. Example: dirty with source
    /// "12,5" gives "źródło: 12,5", while a clean field shows its current text.
    /// </summary>
    private static string SourceTooltip(bool dirty, string source, string current) =>
        dirty && source.Length > 0 ? $"źródło: {source}" : current;
}
