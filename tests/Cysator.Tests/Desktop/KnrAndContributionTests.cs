/*
 * Tests two parts of the desktop app: adding estimate files to the KNR library, and sending user
 * contributions. The library tests build a workspace over a JSON file in a fresh directory, add
 * estimate bytes, and check three things: the ingest summary, the stored positions, and whether
 * the file exists on disk. The contribution test drives the coordinator through a recording
 * transport that refuses payloads containing "odrzuc". It checks that the refused package stays
 * queued, parked with its error, and that a later flush does not send it again.
 */
using Cysator.Desktop.KnrLibrary;
using Cysator.Desktop.PriceList;
using Cysator.Domain;
using Cysator.Persistence;

namespace Cysator.Tests.Desktop;

public class KnrAndContributionTests
{
    [Fact]
    public void AddCysatorFiles_adds_the_positions_of_an_estimate_file_and_saves_the_library()
    {
        var path = Path.Combine(TestDirectory.Create(), "knr-library.json");
        var workspace = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(workspace.Load());

        var summary = workspace.AddCysatorFiles([("kosztorys.cysator", TestEstimateFile.Bytes())]);

        Assert.Equal(new KnrLibraryIngestSummary(1, 0, 2, Saved: true), summary);
        Assert.Contains(workspace.Document.Positions, p => p.BasisCode == "KNR 2-02 0803 03" && p.Description == TestEstimateFile.FirstPositionName);
        // A second workspace on the same path shows that the positions were written to the file,
        // not only kept in memory.
        var reloaded = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        Assert.True(reloaded.Load());
        Assert.Equal(workspace.Document.Positions.Count, reloaded.Document.Positions.Count);
    }

    [Theory]
    [InlineData("xq=1\r\n")] // an unknown POZYCJA key stops the file under the library's policy
    [InlineData(null)]       // a payload that is not an estimate file
    public void AddCysatorFiles_refuses_files_it_cannot_read_and_keeps_the_library_file(string? unknownKey)
    {
        // The null case supplies bytes that are not estimate text; otherwise the unknown key is
        // inserted right after the jm line of a readable file.
        var bytes = unknownKey is null
            ? "PK\u0003\u0004"u8.ToArray()
            : TestEstimateFile.Bytes(TestEstimateFile.Text.Replace("jm=m2\r\n", "jm=m2\r\n" + unknownKey));
        var path = Path.Combine(TestDirectory.Create(), "knr-library.json");
        var workspace = new KnrLibraryWorkspace(new FileSystemKnrLibraryStore(path));
        workspace.Load();

        var summary = workspace.AddCysatorFiles([("zly.cysator", bytes)]);

        Assert.Equal(new KnrLibraryIngestSummary(0, 1, 0, Saved: false), summary);
        // Because nothing was added, nothing was saved, so the library file is never created.
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Records every payload so the test can count sends, and answers with the given function.
    /// </summary>
    private sealed class Transport(Func<string, UserContributionSendResult> answer) : IUserContributionTransport
    {
        public List<string> Sent { get; } = [];

        public UserContributionSendResult Submit(string payloadJson)
        {
            Sent.Add(payloadJson);
            return answer(payloadJson);
        }
    }

    [Fact]
    public void Flush_sends_the_queue_and_keeps_a_refused_package_with_its_error()
    {
        var store = new FileUserContributionStore(TestDirectory.Create());
        var transport = new Transport(json => json.Contains("odrzuc")
            ? UserContributionSendResult.Park("invalid_payload")
            : UserContributionSendResult.Ok());
        var coordinator = new UserContributionCoordinator(store, transport);
        var now = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        Assert.StartsWith("Zgoda zapisana", coordinator.SaveConsent(true, "dolnośląskie", "Wrocław", now));
        // Wraps a JSON payload in a build result; only the payload differs between the two
        // packages.
        UserContributionBuildResult Package(string json) => new(true, null, [], json, 0, 0);

        Assert.Equal("Wysłano 1. Kolejka jest pusta.", coordinator.EnqueueAndFlush(Package("{\"a\":1}"), now));
        var status = coordinator.EnqueueAndFlush(Package("{\"odrzuc\":1}"), now);

        Assert.Equal(2, transport.Sent.Count);
        var kept = Assert.Single(store.LoadQueue());
        Assert.True(kept.Parked);
        Assert.Equal("invalid_payload", kept.LastError);
        Assert.Contains("invalid_payload", status);
        // A parked package is not sent again.
        coordinator.Flush(now.AddDays(1));
        // The send count stays at 2 after a flush a day later.
        Assert.Equal(2, transport.Sent.Count);
    }
}
