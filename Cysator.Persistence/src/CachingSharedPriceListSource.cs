/*
 * Serves a shared price list for a quarter from a local directory that holds a settings file and a
 * cache file, with an optional network transport. Settings are read once in the constructor,
 * unless passed in, and decide whether any lookup happens at all. TryGetPublishedQuarter uses the
 * transport only when the caller allows network, stores a decoded response as the new cache, and
 * otherwise falls back to the cached copy. Public reads and writes of both files go through the
 * single _gate lock, so the Unlocked helper must only run with that lock held.
 */
using System.IO;
using System.Text.Json;
using Cysator.Domain;
using Cysator.Persistence.Json;

namespace Cysator.Persistence;

/// <summary>
/// Cache-first wspólny cennik: settings.json + cache.json. Odczyt synchroniczny; sieć tylko opcjonalne odświeżenie.
/// </summary>
public sealed class CachingSharedPriceListSource : ISharedPriceListSource
{
    public const string SettingsFileName = "settings.json";
    public const string CacheFileName = "cache.json";

    /// <summary>
    /// 32 MiB (32 × 1024 × 1024). An encoded cache larger than this is not written, so the previous
    /// cache file stays in place.
    /// </summary>
    private const int MaxCacheFileBytes = 33554432;

    private readonly ISharedPriceListTransport? _transport;
    private readonly SharedPriceListJsonV1Codec _codec = new();
    private readonly object _gate = new();

    public CachingSharedPriceListSource(string directory, ISharedPriceListTransport? transport = null, SharedPriceListSettings? settings = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        DirectoryPath = Path.GetFullPath(directory);
        SettingsPath = Path.Combine(DirectoryPath, SettingsFileName);
        CachePath = Path.Combine(DirectoryPath, CacheFileName);
        // Settings stay fixed for the instance's lifetime. TrySaveSettings writes the file but
        // cannot change this get-only property, so saved settings take effect only in a new
        // instance.
        Settings = settings ?? LoadSettingsFromDisk();
        _transport = transport;
    }

    public string DirectoryPath { get; }

    public string SettingsPath { get; }

    public string CachePath { get; }

    public SharedPriceListSettings Settings { get; }

    public SharedPriceListResult TryGetPublishedQuarter(string quarter, bool allowNetwork)
    {
        lock (_gate)
        {
            if (!Settings.IsEnabled)
            {
                return SharedPriceListResult.DisabledResult();
            }

            // A fetch that fails or returns no JSON falls through to the cache below. A fetch
            // whose JSON does not decode returns that decode failure without consulting the cache.
            if (allowNetwork && _transport is not null)
            {
                var fetch = _transport.FetchPublishedQuarter(quarter);
                if (fetch.Succeeded && fetch.Json is not null)
                {
                    var parsed = _codec.TryDecodeRpcText(fetch.Json);
                    if (parsed.Snapshot is not null)
                    {
                        // The raw response is cached only after it decoded to a snapshot, so an
                        // undecodable response never replaces the cache.
                        TryWriteCache(fetch.Json);
                        return SharedPriceListResult.Ok(parsed.Snapshot, false);
                    }

                    return parsed;
                }
            }

            // A failed cache read is not returned as is; it is replaced by one of the two failures
            // below.
            var cached = TryReadCacheUnlocked();
            if (cached.Snapshot is not null)
            {
                return cached;
            }

            if (!allowNetwork)
            {
                return SharedPriceListResult.Failed("SHARED_PRICE_CACHE", "Brak lokalnej kopii wspólnego cennika.");
            }

            return SharedPriceListResult.Failed(
                "SHARED_PRICE_HTTP",
                _transport is null ? "Brak transportu HTTP wspólnego cennika." : "Nie udało się pobrać wspólnego cennika i brak cache.");
        }
    }

    public SharedPriceListResult TryReadCache()
    {
        lock (_gate)
        {
            return TryReadCacheUnlocked();
        }
    }

    public SharedPriceListResult TrySaveSettings(SharedPriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validation runs outside the lock. A result flagged as disabled is saved as the disabled
        // settings; any other failure is returned without touching disk.
        var validated = SharedPriceListSettings.TryCreate(settings.SupabaseUrl, settings.AnonKey);
        if (validated.FailureCode is not null && !validated.IsDisabled)
        {
            return validated;
        }

        var normalized = validated.Settings ?? SharedPriceListSettings.Disabled;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                var bytes = _codec.EncodeSettings(normalized);
                File.WriteAllBytes(SettingsPath, bytes);
                return SharedPriceListResult.OkSettings(normalized);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return SharedPriceListResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
            }
        }
    }

    private SharedPriceListSettings LoadSettingsFromDisk()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return SharedPriceListSettings.Disabled;
            }

            // A file that does not decode also yields Disabled, as do a missing or unreadable
            // file.
            var result = _codec.TryDecodeSettings(File.ReadAllBytes(SettingsPath));
            return result.Settings ?? SharedPriceListSettings.Disabled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SharedPriceListSettings.Disabled;
        }
    }

    /// <summary>
    /// The caller must already hold _gate.
    /// </summary>
    private SharedPriceListResult TryReadCacheUnlocked()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return SharedPriceListResult.Failed("SHARED_PRICE_CACHE", "Brak pliku cache wspólnego cennika.");
            }

            return _codec.TryDecodeCache(File.ReadAllBytes(CachePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SharedPriceListResult.Failed("CYSATOR_DOC_IO_ERROR", ex.Message);
        }
    }

    private void TryWriteCache(string rpcJson)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // Encoding may throw JsonException or InvalidOperationException, which are caught
            // below with the I/O errors. Any failure leaves the old cache, and the fetched
            // snapshot is still returned.
            var bytes = _codec.EncodeCacheBytes(rpcJson, DateTimeOffset.UtcNow);
            if (bytes.Length > MaxCacheFileBytes)
            {
                return;
            }

            File.WriteAllBytes(CachePath, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Cache jest best-effort przy pobraniu sieciowym.
        }
    }
}
