using System.Text.Json;

namespace Cysator.Licensing;

/// <summary>What the licence cache file holds: the signed token, the clock reading and the sign-in tokens.</summary>
public sealed class LicenseCacheRecord
{
    public string? Token { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
    public string? Email { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTimeOffset? AccessExpiresAt { get; set; }
}

/// <summary>The licence cache as one JSON file in a directory.</summary>
public sealed class LicenseCacheStore
{
    private const string LicenseCacheFolderName = "license";
    private const string FileName = "license-cache.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;

    public LicenseCacheStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _filePath = Path.Combine(directory, FileName);
    }

    /// <summary>The cache in the <c>license</c> subfolder of the application's data folder.</summary>
    public static LicenseCacheStore UnderAppData(string appFolder) =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            appFolder,
            LicenseCacheFolderName));

    /// <summary>A missing or unreadable file reads as an empty record, which evaluates to demo.</summary>
    public LicenseCacheRecord Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return new LicenseCacheRecord();
            return JsonSerializer.Deserialize<LicenseCacheRecord>(File.ReadAllText(_filePath), Json) ?? new LicenseCacheRecord();
        }
        catch (IOException)
        {
            return new LicenseCacheRecord();
        }
        catch (JsonException)
        {
            return new LicenseCacheRecord();
        }
        catch (UnauthorizedAccessException)
        {
            return new LicenseCacheRecord();
        }
    }

    public void Save(LicenseCacheRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(record, Json));
    }

    /// <summary>
    /// Drops the licence token, the e-mail and the sign-in tokens but keeps the last clock reading,
    /// so a clock set back is still noticed after signing out.
    /// </summary>
    public void ClearTokensKeepingClock(DateTimeOffset lastSeenUtc) =>
        Save(new LicenseCacheRecord { LastSeenUtc = lastSeenUtc });
}
