/*
 * Sends single HTTP requests and returns a uniform record: success carries the full body bytes and
 * the content headers, and failure carries a short Polish reason and, where a response arrived,
 * its status and Retry-After. Transports call Send and convert the record into their own result
 * types. RequestSpacing is kept separately by each caller to delay requests to the same host.
 */
using System.Net;
using System.Text;
using Cysator.Domain;

namespace Cysator.Desktop.Tender;

/// <summary>
/// One GET or POST over the shared HttpClient, with the tender User-Agent. HTTP refusals and network
/// failures come back as a reason (403 and 429 keep their status, 429 its Retry-After), never as an
/// exception: the transports turn them into their own result types.
/// </summary>
internal static class HttpFetch
{
    /// <summary>
    /// On failure Bytes is an empty array and the content headers are null; StatusCode is null when
    /// no response arrived at all.
    /// </summary>
    internal sealed record Response(
        bool Succeeded,
        int? StatusCode,
        byte[] Bytes,
        string? ContentType,
        string? CharSet,
        string? ContentDisposition,
        TimeSpan? RetryAfter,
        string? FailureReason)
    {
        public string Text()
        {
            Encoding encoding;
            try
            {
                // Quotes are trimmed from the charset because a header value such as "\"utf-8\""
                // would otherwise be an unknown encoding name; an unknown name raises
                // ArgumentException and falls back to UTF-8.
                encoding = string.IsNullOrWhiteSpace(CharSet) ? Encoding.UTF8 : Encoding.GetEncoding(CharSet.Trim('"'));
            }
            catch (ArgumentException)
            {
                encoding = Encoding.UTF8;
            }

            return encoding.GetString(Bytes);
        }
    }

    public static Response Send(HttpClient http, HttpRequestMessage request, CancellationToken cancellation)
    {
        request.Headers.TryAddWithoutValidation("User-Agent", TenderHostPolicy.UserAgent);
        try
        {
            // ResponseHeadersRead lets a refusal return without reading its body; on success the
            // body is copied into memory below.
            using var response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            var status = (int)response.StatusCode;
            // A date-form Retry-After becomes the time left until that moment, which is negative
            // if the date has already passed.
            var retryAfter = response.Headers.RetryAfter is { } retry
                ? retry.Delta ?? (retry.Date is { } date ? date - DateTimeOffset.UtcNow : null)
                : null;
            if (!response.IsSuccessStatusCode)
            {
                return new Response(false, status, [], null, null, null, retryAfter, Refusal(response.StatusCode, retryAfter));
            }

            using var stream = response.Content.ReadAsStream(cancellation);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var headers = response.Content.Headers;
            return new Response(true, status, buffer.ToArray(), headers.ContentType?.ToString(), headers.ContentType?.CharSet,
                headers.ContentDisposition?.ToString(), null, null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return Failure("anulowano");
        }
        catch (OperationCanceledException)
        {
            // HttpClient reports its own timeout as a cancellation.
            return Failure("przekroczono czas odpowiedzi");
        }
        catch (HttpRequestException ex)
        {
            return Failure($"błąd sieci ({ex.HttpRequestError})");
        }
        catch (IOException ex)
        {
            return Failure($"błąd sieci ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Keys and values are percent-escaped and joined with '&amp;', with no leading '?'; an empty
    /// dictionary gives an empty string.
    /// </summary>
    public static string Query(IReadOnlyDictionary<string, string> query) =>
        string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    private static Response Failure(string reason) => new(false, null, [], null, null, null, null, reason);

    /// <summary>
    /// Example: a 429 with 30 s Retry-After reads "…, ponów za 30 s", and a past date is clamped to
    /// 0 s; any other status shows both number and name, e.g. "HTTP 404 NotFound".
    /// </summary>
    private static string Refusal(HttpStatusCode code, TimeSpan? retryAfter) => (int)code switch
    {
        403 => "HTTP 403 — odmowa dostępu",
        429 => "HTTP 429 — za dużo zapytań" + (retryAfter is { } wait ? $", ponów za {Math.Max(0, wait.TotalSeconds):0} s" : string.Empty),
        var other => $"HTTP {other} {code}"
    };
}

/// <summary>Odstęp między zapytaniami do jednego hosta: zapytanie czeka, aż od poprzedniego minie
/// <c>gap</c>. Anulowanie przerywa czekanie.</summary>
internal sealed class RequestSpacing(TimeSpan gap)
{
    /// <summary>
    /// Per host, the earliest moment the next request may start; host keys ignore case.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _next = new(StringComparer.OrdinalIgnoreCase);

    public void Wait(string host, CancellationToken cancellation)
    {
        TimeSpan delay;
        lock (_next)
        {
            var now = DateTimeOffset.UtcNow;
            // The slot is reserved under the lock and the wait happens outside it. Example with a
            // 2 s gap: a call at t=0 goes at once and reserves t=2; a call at t=0.5 gets t=2,
            // waits 1.5 s and moves the next slot to t=4.
            var at = _next.TryGetValue(host, out var next) && next > now ? next : now;
            _next[host] = at + gap;
            delay = at - now;
        }

        if (delay > TimeSpan.Zero)
        {
            // WaitOne returns early when the token is cancelled, without throwing, so the request
            // then proceeds and Send reports the cancellation.
            cancellation.WaitHandle.WaitOne(delay);
        }
    }
}
