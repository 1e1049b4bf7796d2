/*
 * Persists the user's contribution consent and the outbox queue of pending contributions as two
 * JSON files, consent.json and queue.json, in the directory given at construction. Each load
 * method returns a default instead of throwing when its file is missing, unreadable or malformed:
 * consent Off, or an empty queue. Each save method copies the domain object onto a private DTO,
 * creates the directory if needed and replaces the whole file through WriteAtomic. SaveQueue
 * therefore must be given the full queue each time, not only changed items.
 */
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Persistence;

/// <summary>Przechowuje zgodę użytkownika i lokalną kolejkę wkładu.</summary>
public sealed class FileUserContributionStore : IUserContributionStore
{
    /// <summary>
    /// Indented output keeps the files readable by hand; with no naming policy, JSON property names
    /// equal the DTO property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _directory;

    public FileUserContributionStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public UserContributionConsent LoadConsent()
    {
        var path = Path.Combine(_directory, "consent.json");
        // A missing file means consent was never saved, so it is treated as not given.
        if (!File.Exists(path)) return UserContributionConsent.Off;
        try
        {
            var dto = JsonSerializer.Deserialize<ConsentDto>(File.ReadAllText(path), Json);
            // A file holding the JSON literal null deserializes to null and is also treated as no
            // consent.
            return dto is null ? UserContributionConsent.Off :
                new UserContributionConsent(dto.Enabled, dto.GrantedAt, dto.RevokedAt, dto.ContributorId,
                    dto.Voivodeship, dto.Locality);
        }
        catch (Exception exc) when (exc is JsonException or IOException) { return UserContributionConsent.Off; }
    }

    public void SaveConsent(UserContributionConsent consent)
    {
        ArgumentNullException.ThrowIfNull(consent);
        // Created before every write because WriteAtomic writes directly into the directory and
        // does not create it.
        Directory.CreateDirectory(_directory);
        var dto = new ConsentDto
        {
            Enabled = consent.Enabled,
            GrantedAt = consent.GrantedAt,
            RevokedAt = consent.RevokedAt,
            ContributorId = consent.ContributorId,
            Voivodeship = consent.Voivodeship,
            Locality = consent.Locality,
        };
        WriteAtomic(Path.Combine(_directory, "consent.json"), JsonSerializer.Serialize(dto, Json));
    }

    public IReadOnlyList<UserContributionOutboxItem> LoadQueue()
    {
        var path = Path.Combine(_directory, "queue.json");
        if (!File.Exists(path)) return [];
        try
        {
            var dto = JsonSerializer.Deserialize<QueueDto>(File.ReadAllText(path), Json);
            if (dto?.Items is null) return [];
            var result = new List<UserContributionOutboxItem>();
            foreach (var item in dto.Items)
                if (!string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.PayloadJson))
                    result.Add(new UserContributionOutboxItem(item.Id, item.PayloadJson, item.Attempts,
                        item.NextAttemptUtc, item.LastError, item.Parked));
            return result;
        }
        catch (Exception exc) when (exc is JsonException or IOException) { return []; }
    }

    public void SaveQueue(IReadOnlyList<UserContributionOutboxItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Directory.CreateDirectory(_directory);
        var dto = new QueueDto
        {
            Items = items.Select(item => new QueueItemDto
            {
                Id = item.Id,
                PayloadJson = item.PayloadJson,
                Attempts = item.Attempts,
                NextAttemptUtc = item.NextAttemptUtc,
                LastError = item.LastError,
                Parked = item.Parked,
            }).ToArray(),
        };
        WriteAtomic(Path.Combine(_directory, "queue.json"), JsonSerializer.Serialize(dto, Json));
    }

    private static void WriteAtomic(string path, string json)
    {
        // The temporary file sits next to the target, so the move is a rename within one
        // directory. A reader then sees either the old file or the complete new one, never a
        // half-written one.
        var tmp = path + ".writing";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Renaming any property changes the file format. Older files would then load that field as its
    /// default, for example Enabled as false.
    /// </summary>
    private sealed class ConsentDto
    {
        public bool Enabled { get; set; }
        public DateTimeOffset? GrantedAt { get; set; }
        public DateTimeOffset? RevokedAt { get; set; }
        public string ContributorId { get; set; }
        public string Voivodeship { get; set; }
        public string Locality { get; set; }
    }
    private sealed class QueueDto { public QueueItemDto[] Items { get; set; } }
    private sealed class QueueItemDto
    {
        public string Id { get; set; }
        public string PayloadJson { get; set; }
        public int Attempts { get; set; }
        public DateTimeOffset NextAttemptUtc { get; set; }
        public string LastError { get; set; }
        public bool Parked { get; set; }
    }
}
