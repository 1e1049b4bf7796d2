/*
 * Imports the sample estimate file and checks both views the importer returns: the read-only
 * element and position hierarchy, and the semantic position records. It then feeds the semantic
 * result through WorkingEstimate into the L1 and L2 engines. Each variant of the sample is made by
 * replacing exact substrings of the sample text before encoding, so every test depends on those
 * lines, with CRLF line ends, being present. The unknown-key policy, element nesting,
 * unreadable-payload diagnostics and L2 overhead arithmetic are each checked against numbers
 * worked out from the sample.
 */
using Cysator.Calculation;
using Cysator.Domain;
using Cysator.Import.Cysator;

namespace Cysator.Tests.Import;

public class ImportAndCalculationTests
{
    /// <summary>
    /// Shared by the tests that need the untouched sample; the pending and out-of-scope key counts
    /// asserted below are taken under this policy.
    /// </summary>
    private static SourceEstimate ImportSample() =>
        new CysatorImportScaffold(CysatorUnknownKeyPolicy.RejectUnknownKeys).Import(TestEstimateFile.Bytes());

    [Fact]
    public void Import_gives_the_readonly_hierarchy_and_semantic_records()
    {
        var source = ImportSample();
        var estimate = source.ReadonlyEstimate;

        var element = Assert.Single(estimate.Elements);
        Assert.Equal("Roboty wykończeniowe", element.Name);
        Assert.Equal(2, element.Positions.Count);
        var first = element.Positions[0];
        Assert.Equal(TestEstimateFile.FirstPositionName, first.Name);
        Assert.Equal("4*5", Assert.Single(first.Measurements).ExpressionRaw);
        Assert.Equal(2, first.ResourceInputs.Count);
        Assert.Equal(2, estimate.ResourceDictionary.Count);
        Assert.Equal(3, estimate.Overheads.Count);
        // A single level-1 element with no deeper levels gives exactly one root group.
        Assert.Single(CysatorReadonlyElementGroups.Build(estimate.Elements));

        var records = source.SemanticEstimate.PozycjaRecords;
        Assert.Equal(2, records.Count);
        Assert.All(records, r => Assert.Equal(CysatorPozycjaSemanticStatus.Mapped, r.Status));
        // Quantity and unit come back as raw text, "20" and "m2", not as parsed values.
        Assert.Equal("20", records[0].Quantity.RawValue);
        Assert.Equal("m2", records[0].Unit.RawValue);
        // "pd" is out of scope and "wa" is pending; neither fails the import.
        Assert.False(source.SemanticEstimate.ImportFailed);
        Assert.Equal(1, source.SemanticEstimate.PendingKeyOccurrenceCount);
        Assert.Equal(1, source.SemanticEstimate.OutOfScopeKeyOccurrenceCount);

        // An empty "wo" gives way to the next expression key.
        var emptyWo = new CysatorImportScaffold().Import(TestEstimateFile.Bytes(TestEstimateFile.Text.Replace("wo=4*5", "wo=\r\nw=4*5")));
        Assert.Equal("4*5", Assert.Single(emptyWo.ReadonlyEstimate.Elements[0].Positions[0].Measurements).ExpressionRaw);
    }

    [Fact]
    public void Element_tree_nests_deeper_levels_under_the_nearest_shallower_element()
    {
        // A level-2 element goes in before the second position and a second level-1 element is
        // appended after everything, so the first root should own Malowanie and the appended root
        // has nothing under it.
        var text = TestEstimateFile.Text.Replace("[POZYCJA]\r\nid=2", "[ELEMENT 2]\r\nna=Malowanie\r\n[POZYCJA]\r\nid=2")
            + "[ELEMENT 1]\r\nna=Drugi dział\r\n";
        var estimate = new CysatorImportScaffold().Import(TestEstimateFile.Bytes(text)).ReadonlyEstimate;

        var roots = CysatorReadonlyElementGroups.Build(estimate.Elements);
        Assert.Equal(2, roots.Count);
        Assert.Equal("Malowanie", Assert.Single(roots[0].Children).Element.Name);
        Assert.Empty(roots[1].Children);
    }

    [Theory]
    [InlineData(CysatorUnknownKeyPolicy.WarnContinue, CysatorPozycjaSemanticStatus.Mapped, false)]
    [InlineData(CysatorUnknownKeyPolicy.ErrorPosition, CysatorPozycjaSemanticStatus.Partial, false)]
    [InlineData(CysatorUnknownKeyPolicy.ErrorImport, CysatorPozycjaSemanticStatus.Mapped, true)]
    public void Unknown_key_policy_decides_between_warning_partial_record_and_failed_import(
        CysatorUnknownKeyPolicy policy, CysatorPozycjaSemanticStatus firstStatus, bool failed)
    {
        // Adds the unknown key xq right after the first position's price line, so exactly one
        // occurrence exists and it belongs to position one.
        var bytes = TestEstimateFile.Bytes(TestEstimateFile.Text.Replace("ob=20\r\njm=m2\r\ncj=25,00\r\npd=", "ob=20\r\njm=m2\r\ncj=25,00\r\nxq=1\r\npd="));
        var semantic = new CysatorImportScaffold(policy).Import(bytes).SemanticEstimate;

        Assert.Equal(1, semantic.UnknownKeyOccurrenceCount);
        // ErrorPosition marks only that position Partial; ErrorImport leaves the record Mapped but
        // flags the whole import as failed; WarnContinue changes neither. Every policy still
        // reports the diagnostic with the key name.
        Assert.Equal(firstStatus, semantic.PozycjaRecords[0].Status);
        Assert.Equal(failed, semantic.ImportFailed);
        Assert.Contains(semantic.Diagnostics, d => d.Code == CysatorImportDiagnosticCodes.SemanticUnknownKey && d.KeyName == "xq");
    }

    /// <summary>
    /// Three payloads: no bytes, a ZIP local-header signature, and bytes that are not valid UTF-8
    /// while utf-8 is passed as the encoding. Each must give its own diagnostic code together with
    /// an empty hierarchy and no records.
    /// </summary>
    [Theory]
    [InlineData(new byte[0], CysatorImportDiagnosticCodes.EmptyPayload)]
    [InlineData(new byte[] { (byte)'P', (byte)'K', 3, 4 }, CysatorImportDiagnosticCodes.ProfileZipSignature)]
    [InlineData(new byte[] { (byte)'[', 0xC3, 0x28, (byte)']' }, CysatorImportDiagnosticCodes.DecodingFailed)]
    public void Unreadable_payloads_give_their_diagnostic_and_an_empty_estimate(byte[] bytes, string code)
    {
        var source = new CysatorImportScaffold().Import(bytes, "utf-8");

        Assert.Contains(source.Diagnostics, d => d.Code == code);
        Assert.Empty(source.ReadonlyEstimate.Elements);
        Assert.Empty(source.SemanticEstimate.PozycjaRecords);
    }

    [Theory]
    [InlineData("nz=0,5", 888.00)]
    [InlineData("nz=0,5\t0\t0", 888.00)] // a norm with all three columns filled
    [InlineData("nz=", 360.00)]           // an empty norm counts as zero: M 12×1,50 = 18 × 20
    [InlineData("nz=0,5", 870.00, "op=0", 204.00)] // Z without Kp: 10% of R+S = 1,50 → 43,50 × 20; 10,20 × 20
    public void Imported_estimate_calculates_with_L1_and_L2(string firstNorm, double firstLine, string zOnKp = "op=1", double secondLine = 211.20)
    {
        // The first replacement swaps the norm of the first resource input in position one. The
        // second switches whether Z is charged on Kp: op=1 by default, op=0 in the fourth case.
        var source = new CysatorImportScaffold(CysatorUnknownKeyPolicy.RejectUnknownKeys)
            .Import(TestEstimateFile.Bytes(TestEstimateFile.Text.Replace("[RMS 1]\r\nnz=0,5", "[RMS 1]\r\n" + firstNorm).Replace("op=1", zOnKp)));
        // The null-forgiving access assumes the sample always yields a working copy.
        var working = WorkingEstimate.TryCreateFromSemantic(source).Working!;

        var l1 = new L1CalculationEngine().Calculate(working, new CalculationSettings(23m));
        // L1 netto and VAT stay at 1000,00 and 230,00 in every case, so they do not follow the
        // norm or op edits that change the L2 line.
        Assert.Equal(1000.00m, l1.Netto);
        Assert.Equal(230.00m, l1.VatAmount);

        var l2 = new L2CalculationEngine().Calculate(working, source.ReadonlyEstimate, new L2CalculationSettings(null, null, 23m));
        // R 0,5×30 + M 12×1,50 = 33; Kp 60% of R+S = 9; Z 10% of R+S+Kp = 2,40 → cj 44,40 × 20.
        Assert.Equal((decimal)firstLine, l2.Lines[0].LineValue);
        // Unit price is the line value divided by the quantity 20, e.g. 888,00 / 20 = 44,40.
        Assert.Equal((decimal)firstLine / 20, l2.Lines[0].ComputedUnitPrice);
        // Netto is the sum of both lines, e.g. 888,00 + 211,20 = 1099,20 in the first case.
        Assert.Equal((decimal)firstLine + (decimal)secondLine, l2.Netto);
    }
}
