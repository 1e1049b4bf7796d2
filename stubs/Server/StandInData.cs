// Part of the STAND-IN server (see Program.cs): reading its data files, writing its state files, and the small
// helpers every endpoint group shares (the shared backend's anon-key check, text folding, the request's origin).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cysator.Stubs.Server;

public sealed class StandInData(string dataDirectory, string stateDirectory)
{
    private readonly Lock _stateLock = new();

    public string DataDirectory { get; } = dataDirectory;

    /// <summary>A data file, read anew on every call.</summary>
    public JsonNode Load(string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, name)))
        ?? throw new InvalidDataException(name + " is empty.");

    /// <summary>A JSON array kept in state/ (missing file = empty array).</summary>
    public JsonArray LoadState(string name)
    {
        lock (_stateLock)
        {
            var path = Path.Combine(stateDirectory, name);
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [] : [];
        }
    }

    /// <summary>Appends one item to a JSON array kept in state/.</summary>
    public void AppendState(string name, JsonNode item)
    {
        lock (_stateLock)
        {
            var path = Path.Combine(stateDirectory, name);
            var items = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [] : [];
            items.Add(item);
            Directory.CreateDirectory(stateDirectory);
            File.WriteAllText(path, items.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>The shared backend's public (anon) key, from data/backend.json.</summary>
    public string AnonKey => (string?)Load("backend.json")["anonKey"] ?? throw new InvalidDataException("backend.json: anonKey");

    /// <summary>The shared backend answers only requests whose <c>apikey</c> header is its anon key.</summary>
    public bool ApiKeyOk(HttpRequest request) =>
        request.Headers.TryGetValue("apikey", out var key) && string.Equals(key.ToString(), AnonKey, StringComparison.Ordinal);

    public static IResult InvalidApiKey() =>
        Results.Json(new { message = "Invalid API key", hint = "Double check the apikey header." }, statusCode: 401);

    /// <summary>The request body as a JSON object; null when it is empty, not JSON or not an object.</summary>
    public static async Task<JsonObject?> ReadObject(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The origin the client used (scheme, host and port), for links the answers carry.</summary>
    public static string Origin(HttpRequest request) => request.Scheme + "://" + request.Host.Value;

    /// <summary>Lower-case, Polish letters without diacritics (ą→a, ł→l), for searching.</summary>
    public static string Fold(string? text)
    {
        var builder = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (ch is 'ł' or 'Ł')
            {
                builder.Append('l');
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Folded words of at least four letters — the words a search compares.</summary>
    public static string[] Words(string? text) =>
        System.Text.RegularExpressions.Regex.Split(Fold(text), @"[^\p{L}\p{N}]+").Where(w => w.Length >= 4).ToArray();

    /// <summary>Two words match when they share their first letters (four or five), so Polish endings
    /// ("betonowy", "betonowych", "beton"; "bloczek", "bloczków") do not matter.</summary>
    public static bool SameStem(string a, string b)
    {
        var n = Math.Min(5, Math.Min(a.Length, b.Length));
        return n >= 4 && string.CompareOrdinal(a, 0, b, 0, n) == 0;
    }

    public static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
