/*
 * Reads the signed-in cloud mailbox's unread inbox count, its newest unread messages and its
 * calendar entries for a time window from the Graph REST API, then maps the JSON into the app's
 * mail and event records. Every request goes through GetJsonAsync. It gets a token for the
 * account's cached identity, attaches it as a bearer header and turns any non-success reply into
 * an exception that carries the service's error message. Calendar requests ask for UTC times, so
 * ParseGraphTime can read them without a zone lookup.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using DevDock.Core.Models;

namespace DevDock.Core.Providers;

/// <summary>Microsoft 365 mailbox + calendar via Microsoft Graph, authenticated with the account's cached MSAL identity.</summary>
public sealed class GraphProvider : IMailProvider, ICalendarProvider
{
    private const string Root = "https://graph.microsoft.com/v1.0";

    private readonly HttpClient _http;
    private readonly MicrosoftAuthService _auth;
    /// <summary>
    /// Called on every request rather than captured once, so the current value is used each time.
    /// </summary>
    private readonly Func<string> _clientIdAccessor;

    public GraphProvider(HttpClient http, MicrosoftAuthService auth, Func<string> clientIdAccessor)
    {
        _http = http;
        _auth = auth;
        _clientIdAccessor = clientIdAccessor;
    }

    public async Task<MailSnapshot> GetMailAsync(AccountConfig account, int maxItems, CancellationToken ct)
    {
        // The unread total comes from the folder itself, so it can exceed the number of messages
        // listed when maxItems is smaller.
        using var folder = await GetJsonAsync(account,
            $"{Root}/me/mailFolders/inbox?$select=unreadItemCount", null, ct);
        var unread = folder.RootElement.GetProperty("unreadItemCount").GetInt32();

        var filter = Uri.EscapeDataString("receivedDateTime ge 2000-01-01T00:00:00Z and isRead eq false");
        // Returns unread messages newest first, limited to maxItems, and requests only the fields
        // mapped below.
        var messagesUrl = $"{Root}/me/mailFolders/inbox/messages?$filter={filter}&$orderby=receivedDateTime%20desc" +
                          $"&$top={maxItems}&$select=subject,from,receivedDateTime,bodyPreview,webLink";
        using var messages = await GetJsonAsync(account, messagesUrl, null, ct);
        var items = new List<MailMessageSummary>();
        foreach (var m in messages.RootElement.GetProperty("value").EnumerateArray())
        {
            string? from = null;
            // The sender is read only when "from" is an object. The display name is preferred,
            // then the address, then an empty string.
            if (m.TryGetProperty("from", out var fromProp) && fromProp.ValueKind == JsonValueKind.Object &&
                fromProp.GetProperty("emailAddress") is var email && email.ValueKind == JsonValueKind.Object)
            {
                var name = Str(email, "name");
                from = !string.IsNullOrEmpty(name) ? name : Str(email, "address");
            }
            items.Add(new MailMessageSummary(
                Str(m, "subject") is { Length: > 0 } s ? s : "(no subject)",
                from ?? "",
                m.GetProperty("receivedDateTime").GetDateTimeOffset(),
                Str(m, "bodyPreview"),
                Str(m, "webLink")));
        }
        return new MailSnapshot(unread, items);
    }

    public async Task<IReadOnlyList<CalendarEventItem>> GetEventsAsync(
        AccountConfig account, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // The window becomes the calendarView start and end, with at most 200 entries ordered by
        // start.
        var url = $"{Root}/me/calendarView?startDateTime={Iso(from)}&endDateTime={Iso(to)}" +
                  "&$select=subject,start,end,isAllDay,isCancelled,location,onlineMeeting,webLink&$orderby=start/dateTime&$top=200";
        // The Prefer header makes the service report start and end in UTC, which ParseGraphTime
        // depends on.
        using var doc = await GetJsonAsync(account, url, "outlook.timezone=\"UTC\"", ct);
        var events = new List<CalendarEventItem>();
        foreach (var e in doc.RootElement.GetProperty("value").EnumerateArray())
        {
            // Cancelled meetings are dropped; a missing or false isCancelled keeps the entry.
            if (e.TryGetProperty("isCancelled", out var cancelled) && cancelled.ValueKind == JsonValueKind.True)
            {
                continue;
            }
            var allDay = e.TryGetProperty("isAllDay", out var ad) && ad.ValueKind == JsonValueKind.True;
            var start = ParseGraphTime(e.GetProperty("start"), allDay);
            var end = ParseGraphTime(e.GetProperty("end"), allDay);
            // The link stored for an event is the online-meeting join URL when there is one,
            // otherwise the event's web link.
            var joinUrl = e.TryGetProperty("onlineMeeting", out var om) && om.ValueKind == JsonValueKind.Object
                ? Str(om, "joinUrl") : null;
            var location = e.TryGetProperty("location", out var loc) && loc.ValueKind == JsonValueKind.Object
                ? Str(loc, "displayName") : null;
            events.Add(new CalendarEventItem(
                account.Id,
                Str(e, "subject") is { Length: > 0 } subj ? subj : "(busy)",
                start, end, allDay,
                string.IsNullOrWhiteSpace(location) ? null : location,
                joinUrl ?? Str(e, "webLink")));
        }
        return events;
    }

    private async Task<JsonDocument> GetJsonAsync(AccountConfig account, string url, string? prefer, CancellationToken ct)
    {
        // Checked before any token or network work, so an account that was never signed in fails
        // at once; RefreshAsync then reports that as the account's error.
        if (string.IsNullOrEmpty(account.MsalHomeAccountId))
        {
            throw new SignInRequiredException();
        }
        var token = await _auth.GetAccessTokenAsync(_clientIdAccessor() ?? "", account.MsalHomeAccountId, forceInteractive: false, ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (prefer != null)
        {
            req.Headers.Add("Prefer", prefer);
        }
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The message pairs the numeric status with the extracted error text, as in "Graph
            // 401: " followed by the service's message.
            throw new HttpRequestException($"Graph {(int)resp.StatusCode}: {ExtractGraphError(body)}");
        }
        // The caller owns the returned document and disposes it with using.
        return JsonDocument.Parse(body);
    }

    /// <summary>Graph (with Prefer: outlook.timezone="UTC") returns "yyyy-MM-ddTHH:mm:ss.0000000" as UTC wall time.</summary>
    private static DateTimeOffset ParseGraphTime(JsonElement dateTimeTimeZone, bool isAllDay)
    {
        var raw = dateTimeTimeZone.GetProperty("dateTime").GetString()!;
        // AssumeUniversal together with AdjustToUniversal reads the zone-less string as UTC and
        // yields a DateTime of kind Utc.
        var parsed = DateTime.Parse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        // For all-day entries only the date part is kept and read as local midnight, so the day
        // does not shift by the machine's UTC offset.
        if (isAllDay)
        {
            // All-day start is already a local calendar date ("floating").
            return new DateTimeOffset(DateTime.SpecifyKind(parsed.Date, DateTimeKind.Local));
        }
        return new DateTimeOffset(parsed, TimeSpan.Zero);
    }

    /// <summary>
    /// Formats in UTC to whole seconds with a trailing Z, then percent-encodes the result, so the
    /// colons become %3A in the query string.
    /// </summary>
    private static string Iso(DateTimeOffset value) =>
        Uri.EscapeDataString(value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns null for a missing property and for any non-string value, including JSON null.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Pulls error.message out of a JSON error body. A body that is not JSON or lacks that shape
    /// falls back to its first 200 characters.
    /// </summary>
    private static string ExtractGraphError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? body;
        }
        catch (Exception)
        {
            return body.Length > 200 ? body[..200] : body;
        }
    }
}
