/*
 * Round-trips estimates through CysatorTextExport. An estimate file is imported and edited as a
 * WorkingEstimate, through line fields and resource edits. It is then written back over the
 * original bytes for one export kind and imported again, so the assertions check what survived.
 * One test compares the exact text against the source with the expected replacements. Another
 * checks which sections and keys each export kind keeps, and a third checks that a field absent
 * from the source is added once it is given a value.
 */
using System.Text;
using Cysator.Domain;
using Cysator.Import.Cysator;

namespace Cysator.Tests.Export;

public class CysatorTextExportTests
{
    /// <summary>
    /// WarnContinue keeps importing past unknown keys. A single importer is shared by every test in
    /// the class.
    /// </summary>
    private static readonly CysatorImportScaffold Importer = new(CysatorUnknownKeyPolicy.WarnContinue);
    /// <summary>
    /// Code page 1250 is taken straight from CodePagesEncodingProvider, which works without
    /// registering the provider globally. Exported bytes are compared as text decoded with this
    /// encoding.
    /// </summary>
    private static readonly Encoding Cp1250 = CodePagesEncodingProvider.Instance.GetEncoding(1250)!;

    /// <summary>
    /// Renders the structure as the preamble keys followed by "|Name:key,key" for each section, for
    /// example "wn|ELEMENT 1:id,na,wa|...". An export with no preamble therefore starts with "|".
    /// </summary>
    private static string Sections(SourceEstimate source) =>
        string.Join(",", source.StructuralObservation.PreambleEntries.Select(e => e.Key))
        + string.Concat(source.StructuralObservation.Sections.Select(s => "|" + s.Name + ":" + string.Join(",", s.Keys)));

    [Fact]
    public void Estimate_written_with_edited_quantity_price_and_norm_imports_again_with_them()
    {
        var source = Importer.Import(TestEstimateFile.Bytes());
        var working = WorkingEstimate.TryCreateFromSemantic(source).Working!;
        var line = working.Lines[0];
        Assert.True(working.TryUpdateLineRawField(line.LineId, WorkingEditableRawField.Quantity, "25").Succeeded);
        var zest = source.ReadonlyEstimate.ResourceDictionary[1];
        // Each resource edit carries the new raw text together with the source raw it replaces,
        // keyed by section index. Here the second dictionary entry's price becomes 1,75 and the
        // first input's norm becomes 0,6.
        WorkingResourceEdits.Set(working.ResourceEdits.ZestPrices, zest.SectionIndex, "1,75", zest.CatalogPrice.Raw!);
        var input = source.ReadonlyEstimate.Elements[0].Positions[0].ResourceInputs[0];
        WorkingResourceEdits.Set(working.ResourceEdits.Norms, input.SectionIndex, "0,6", input.Nz.Tab.Raw!);

        var bytes = CysatorTextExport.Write(TestEstimateFile.Bytes(), CysatorExportKind.Estimate, working.Lines, working.ResourceEdits);
        var again = Importer.Import(bytes);

        var position = again.ReadonlyEstimate.Elements[0].Positions[0];
        Assert.Equal("25", position.QuantityRaw);
        Assert.Equal("1,75", again.ReadonlyEstimate.ResourceDictionary[1].CatalogPrice.Raw);
        Assert.Equal("30,00", again.ReadonlyEstimate.ResourceDictionary[0].CatalogPrice.Raw);
        Assert.Equal("0,6", position.ResourceInputs[0].Nz.Tab.Raw);
        Assert.Equal(TestEstimateFile.FirstPositionName, position.Name);
        Assert.Equal("25", WorkingEstimate.TryCreateFromSemantic(again).Working!.Lines[0].Quantity.SourceRaw);
        // The estimate alone drops its bill of quantities; the rest keeps the source's text.
        Assert.Empty(position.Measurements);
        // The expected text is the source with three substitutions and both bill-of-quantities
        // sections removed. The position's cj stays 25,00 because only its quantity changed.
        var expected = TestEstimateFile.Text.Replace("ob=20\r\njm=m2\r\ncj=25,00\r\npd", "ob=25\r\njm=m2\r\ncj=25,00\r\npd")
            .Replace("nz=0,5", "nz=0,6").Replace("ce=1,50", "ce=1,75")
            .Replace("[PRZEDMIAR]\r\nwo=4*5\r\nww=20\r\n", "").Replace("[PRZEDMIAR]\r\nwo=20\r\n", "");
        Assert.Equal(expected, Cp1250.GetString(bytes));
    }

    [Theory]
    [InlineData(CysatorExportKind.BillOfQuantities,
        "|ELEMENT 1:id,na|POZYCJA:id,na,ob,jm,pd|PRZEDMIAR:wo,ww|POZYCJA:id,na,ob,jm|PRZEDMIAR:wo")]
    [InlineData(CysatorExportKind.Both,
        "wn|ELEMENT 1:id,na,wa|POZYCJA:id,na,ob,jm,cj,pd,wa|PRZEDMIAR:wo,ww|RMS 1:nz|RMS 2:nz|POZYCJA:id,na,ob,jm,cj"
        + "|PRZEDMIAR:wo|RMS 1:nz|RMS ZEST 1:ty,na,id,jm,ce|RMS ZEST 2:ty,na,id,jm,ce|NARZUTY 1:na,wa,nr,ns"
        + "|NARZUTY 2:na,wa,nr,ns,op|NARZUTY 3:na,wa")]
    public void Export_kind_keeps_its_sections_and_keys(CysatorExportKind kind, string expected)
    {
        var source = Importer.Import(TestEstimateFile.Bytes());
        var working = WorkingEstimate.TryCreateFromSemantic(source).Working!;
        Assert.True(working.TryUpdateLineRawField(working.Lines[1].LineId, WorkingEditableRawField.UnitPrice, "30,00").Succeeded);

        // The same unit-price edit on the second line is applied for each kind. Only Both writes
        // it, because the bill of quantities carries no price keys.
        var again = Importer.Import(CysatorTextExport.Write(TestEstimateFile.Bytes(), kind, working.Lines, working.ResourceEdits));

        Assert.Equal(expected, Sections(again));
        Assert.Equal(kind == CysatorExportKind.Both ? "30,00" : null, again.ReadonlyEstimate.Elements[0].Positions[1].UnitPriceRaw);
    }

    [Fact]
    public void Missing_position_field_given_a_value_is_added_to_its_section()
    {
        // Deletes the jm key from the second position, so its unit is absent rather than empty.
        var text = TestEstimateFile.Text.Replace("jm=m2\r\ncj=25,00\r\n[PRZEDMIAR]\r\nwo=20", "cj=25,00\r\n[PRZEDMIAR]\r\nwo=20");
        var source = Importer.Import(Cp1250.GetBytes(text));
        var working = WorkingEstimate.TryCreateFromSemantic(source).Working!;
        Assert.Equal(WorkingFieldPresence.Missing, working.Lines[1].Unit.Presence);
        Assert.True(working.TryUpdateLineRawField(working.Lines[1].LineId, WorkingEditableRawField.Unit, "m2 ścian").Succeeded);

        // Written from the importer's own raw bytes with no resource edits. After gaining the new
        // key, the re-read position must still map semantically.
        var again = Importer.Import(CysatorTextExport.Write(source.RawBytes.ToArray(), CysatorExportKind.Both, working.Lines, null));

        Assert.Equal("m2 ścian", again.ReadonlyEstimate.Elements[0].Positions[1].Unit);
        Assert.Equal(CysatorPozycjaSemanticStatus.Mapped, again.SemanticEstimate.PozycjaRecords[1].Status);
    }
}
