using System.Text;
using Cysator.Domain;
using Cysator.Import.Cysator;
using Cysator.Persistence;
using Cysator.Persistence.Json;

namespace Cysator.Tests.Persistence;

public sealed class PersistenceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cysator-persistence-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Working_estimate_saved_by_the_document_store_opens_again_with_its_lines()
    {
        var source = new CysatorImportScaffold().Import(TestEstimateFile.Bytes());
        var working = WorkingEstimate.TryCreateFromSemantic(source).Working!;
        Assert.True(working.TryUpdateLineRawField(working.Lines[1].LineId, WorkingEditableRawField.Quantity, "35").Succeeded);
        working.ResourceEdits.ZestPrices[source.ReadonlyEstimate.ResourceDictionary[0].SectionIndex] = "31,5";

        // The envelope is built as DocumentWorkspace builds it for Save.
        var bytes = source.RawBytes.ToArray();
        var envelope = new DocumentEnvelope(Guid.NewGuid(), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, source.EncodingName,
            "test.cysator", new SourceCysatorDescriptor("source.cysator", SourceCysatorIntegrity.ComputeSha256HexLower(bytes), bytes.Length),
            bytes, working);
        var store = new FileSystemEstimateDocumentStore(_root);
        var writer = store.TryAcquireWriterLock(envelope.DocumentId);
        using (writer.LockSession)
        {
            var save = store.Save(envelope, writer.LockSession!);
            Assert.True(save.Succeeded, save.FailureReason);
        }

        var open = new FileSystemEstimateDocumentStore(_root).TryOpen(envelope.DocumentId);
        Assert.True(open.Succeeded, open.FailureReason);
        using var opened = open.Opened!;
        var reopened = opened.Document.Working;
        Assert.Equal(working.Title, reopened.Title);
        Assert.Equal(working.Lines.Select(l => (l.LineId, l.Name.CurrentRaw, l.Quantity.CurrentRaw, l.UnitPrice.CurrentRaw, l.Unit.CurrentRaw)),
            reopened.Lines.Select(l => (l.LineId, l.Name.CurrentRaw, l.Quantity.CurrentRaw, l.UnitPrice.CurrentRaw, l.Unit.CurrentRaw)));
        Assert.Equal(TestEstimateFile.FirstPositionName, reopened.Lines[0].Name.CurrentRaw);
        Assert.True(reopened.Lines[1].Quantity.IsDirty);
        Assert.Equal("31,5", Assert.Single(reopened.ResourceEdits.ZestPrices).Value);
        // The stored source bytes import again, as DocumentWorkspace.TryOpenDocument does.
        Assert.Equal(2, new CysatorImportScaffold().Import(opened.Document.SourceCysatorBytes.Span).ReadonlyEstimate.Elements[0].Positions.Count);
    }

    [Fact]
    public void Price_list_seeded_from_an_estimate_loads_back_from_the_store()
    {
        var estimate = new CysatorImportScaffold().Import(TestEstimateFile.Bytes()).ReadonlyEstimate;
        var fileDate = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.FromHours(1));
        var items = PriceListCysatorSeed.Merge(PriceListCysatorSeed.FromEstimate(estimate, "test.cysator", fileDate));
        var document = new PriceListDocument(Guid.NewGuid().ToString("D"), 1, new PriceListQuarter(2026, 1), PriceListStatus.Draft,
            items, PriceListSettings.Default, null, null, fileDate);
        var store = new FileSystemPriceListStore(_root);

        Assert.True(store.TrySave(document).Succeeded);
        var loaded = store.TryLoad(document.Id).Document!;

        Assert.Equal("2026-Q1", loaded.Quarter.Label);
        Assert.Equal(PriceListStatus.Draft, loaded.Status);
        Assert.Equal(items.Select(i => (i.Id, i.Type, i.Index, i.Name, i.Unit, i.NetPrice, i.AcceptedSourceCount)),
            loaded.Items.Select(i => (i.Id, i.Type, i.Index, i.Name, i.Unit, i.NetPrice, i.AcceptedSourceCount)));
        var source = Assert.Single(loaded.Items.Single(i => i.Type == "M").Sources);
        Assert.Equal((1.50m, PriceObservationKind.CysatorFile, fileDate), (source.Price, source.Kind, source.ObservedAt));
        Assert.Single(store.TryList().Documents!);
    }

    [Theory]
    [InlineData("\"schemaVersion\": 1", "\"schemaVersion\": 2", "CYSATOR_DOC_SCHEMA_UNSUPPORTED")]
    [InlineData("\"status\": \"Draft\"", "\"status\": \"draft\"", "CYSATOR_DOC_JSON_INVALID")]
    [InlineData("\"type\": \"M\"", "\"type\": null", "CYSATOR_DOC_JSON_INVALID")]
    public void Price_list_file_with_a_bad_field_is_refused(string from, string to, string code)
    {
        var document = new PriceListDocument("lista", 1, new PriceListQuarter(2026, 2), PriceListStatus.Draft,
            [new PriceListItem("m1", "M", "1900", "Zaprawa", "kg", 1.5m, [], 0, null, null)], PriceListSettings.Default, null, null, DateTimeOffset.UnixEpoch);
        var store = new FileSystemPriceListStore(_root);
        Assert.True(store.TrySave(document).Succeeded);
        var path = Path.Combine(_root, "lista.json");
        var json = File.ReadAllText(path);
        Assert.Contains(from, json);
        File.WriteAllText(path, json.Replace(from, to));

        Assert.Equal(code, store.TryLoad("lista").FailureCode);
    }

    [Fact]
    public void Shared_price_answer_is_decoded_cached_and_read_back_from_cache()
    {
        var settings = new SharedPriceListSettings("https://prices.example", "anon-key");
        var online = new CachingSharedPriceListSource(_root, new FixedTransport(SharedPriceListJsonV1Codec.SampleRpcJson()), settings);

        var fetched = online.TryGetPublishedQuarter("2026-Q4", allowNetwork: true);
        var cached = new CachingSharedPriceListSource(_root, null, settings).TryGetPublishedQuarter("2026-Q4", allowNetwork: false);

        Assert.False(fetched.UsedCache);
        Assert.True(cached.UsedCache);
        foreach (var snapshot in new[] { fetched.Snapshot!, cached.Snapshot! })
        {
            Assert.Equal("2026-Q4", snapshot.Quarter.Label);
            Assert.Equal(new DateTimeOffset(2026, 10, 1, 0, 0, 0, TimeSpan.Zero), snapshot.PublishedAt);
            var item = Assert.Single(snapshot.Entries).Item;
            Assert.Equal(("M", "ETO-1", "Cement", "kg", 2.5m, 2, 2.1m, 2.9m),
                (item.Type, item.Index, item.Name, item.Unit, item.NetPrice, item.AcceptedSourceCount, item.MinPrice, item.MaxPrice));
        }
    }

    [Theory]
    [InlineData("\"status\": \"published\"", "\"status\": \"draft\"", "SHARED_PRICE_NOT_FOUND")]
    [InlineData("\"quarter\": \"2026-Q4\"", "\"quarter\": null", "SHARED_PRICE_NOT_FOUND")]
    [InlineData("\"type\": \"M\"", "\"type\": \"X\"", "SHARED_PRICE_JSON")]
    [InlineData("\"median\": 2.5", "\"median\": \"2.5\"", null)]
    public void Shared_price_answer_needs_a_published_quarter_and_valid_items(string from, string to, string? code)
    {
        var json = SharedPriceListJsonV1Codec.SampleRpcJson().Replace(from, to);

        var result = new SharedPriceListJsonV1Codec().TryDecodeRpc(Encoding.UTF8.GetBytes(json));

        Assert.Equal(code, result.FailureCode);
        Assert.Equal(code is null, result.Snapshot is not null);
    }

    [Theory]
    [InlineData("{\"schemaVersion\":1,\"supabaseUrl\":\"https://host.example/\",\"anonKey\":\"k\"}", null)]
    [InlineData("{\"supabaseUrl\":\"http://host.example\",\"anonKey\":\"k\"}", "SHARED_PRICE_URL")]
    [InlineData("{\"supabaseUrl\":\"https://host.example\",\"anonKey\":\"sb_secret_x\"}", "SHARED_PRICE_SECRET")]
    [InlineData("{\"schemaVersion\":2,\"supabaseUrl\":\"https://host.example\",\"anonKey\":\"k\"}", "CYSATOR_DOC_SCHEMA_UNSUPPORTED")]
    public void Shared_price_settings_require_https_an_anon_key_and_version_1(string json, string? code)
    {
        var result = new SharedPriceListJsonV1Codec().TryDecodeSettings(Encoding.UTF8.GetBytes(json));

        Assert.Equal(code, result.FailureCode);
        Assert.Equal(code is null ? "https://host.example" : null, result.Settings?.SupabaseUrl);
    }

    [Fact]
    public void Tender_document_and_review_are_stored_once_per_content_and_read_back()
    {
        var store = new FileSystemTenderSourceStore(_root);
        var content = Encoding.UTF8.GetBytes("przedmiar");
        var record = new TenderDocumentRecord("d1", 1, "https://ezamowienia.gov.pl/x", "BZP-1", null, "Gmina Łódź", "łódzkie",
            null, null, DateTimeOffset.UnixEpoch, "pending", "przedmiar.pdf", null);

        var stored = store.TrySaveDocument(record, content).Document!;
        var again = store.TrySaveDocument(new TenderDocumentRecord("d2", 1, "https://bip.example/y", "BZP-2", null, "Inny", null,
            null, null, DateTimeOffset.UnixEpoch, "pending", "kopia.pdf", null), content).Document!;
        var row = new TenderExtractedRow("M", "1900", "Zaprawa", "kg", 1.5m, 1m, stored, "Zaprawa 1,50", 3, null);
        Assert.True(store.TrySaveReview([new TenderReviewItem(row, "Nowa pozycja", null)]).Succeeded);

        Assert.Equal("d1", again.Id);
        var listed = Assert.Single(store.TryListDocuments().Documents!);
        Assert.Equal((stored.Sha256, Path.Combine("d1", "przedmiar.pdf"), "Gmina Łódź"), (listed.Sha256, listed.LocalRelativePath, listed.Buyer));
        var review = Assert.Single(store.TryLoadReview().Review!);
        Assert.Equal(("Nowa pozycja", "Zaprawa", 1.5m, 3, (int?)null, "d1"),
            (review.Reason, review.Row.Name, review.Row.Price, review.Row.Page, review.Row.Line, review.Row.Document.Id));
    }

    private sealed class FixedTransport(string json) : ISharedPriceListTransport
    {
        public SharedPriceListTransportResult FetchPublishedQuarter(string quarter) => SharedPriceListTransportResult.Ok(json);
    }
}
