/*
 * Downloads a published iCalendar feed over HTTP and turns the occurrences that fall within a time
 * window into the app's event records. NormalizeUrl first maps webcal-style links to https and
 * rejects anything that is not http or https. IcsParser then lets Ical.Net expand recurrences,
 * drops cancelled and out-of-window occurrences, and converts each time to a DateTimeOffset. The
 * returned list is sorted by start.
 */
using System.Globalization;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using DevDock.Core.Models;

namespace DevDock.Core.Providers;

/// <summary>
/// Loads a (possibly recurring) Outlook-published .ics feed and expands it into concrete events.
/// Recurrence is delegated to Ical.Net so RRULE/EXDATE/overrides behave per RFC 5545.
/// </summary>
public sealed class IcsCalendarProvider : ICalendarProvider
{
    private readonly HttpClient _http;

    public IcsCalendarProvider(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<CalendarEventItem>> GetEventsAsync(
        AccountConfig account, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // An empty or invalid URL throws InvalidOperationException here, before any download, and
        // RefreshAsync records it as the account's error.
        var url = NormalizeUrl(account.IcsUrl);
        var text = await _http.GetStringAsync(url, ct);
        return IcsParser.Parse(text, account.Id, from, to);
    }

    /// <summary>Outlook hands out webcal:// links; treat them as the https URL they really are.</summary>
    public static Uri NormalizeUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException("Calendar URL is empty.");
        }
        var text = raw.Trim();
        // Only the scheme prefix is replaced, and the match ignores case; host, path and query
        // stay as they are.
        if (text.StartsWith("webcals://", StringComparison.OrdinalIgnoreCase))
        {
            text = "https://" + text["webcals://".Length..];
        }
        else if (text.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase))
        {
            text = "https://" + text["webcal://".Length..];
        }
        // After the rewrite, anything that is not an absolute http or https URL is rejected, and
        // the message quotes the untrimmed input.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("Not a valid calendar URL: " + raw);
        }
        return uri;
    }
}

public static class IcsParser
{
    /// <summary>Parses .ics text, expanding recurrences that intersect [from, to).</summary>
    public static IReadOnlyList<CalendarEventItem> Parse(string icsText, string accountId, DateTimeOffset from, DateTimeOffset to)
    {
        var calendar = Ical.Net.Calendar.Load(icsText)
                       ?? throw new InvalidOperationException("The feed is not a valid iCalendar file.");

        // Start recurrence expansion one day early so events that began before the window but still run into it appear.
        var scanFrom = new CalDateTime(from.UtcDateTime.AddDays(-1), "UTC", true);
        var scanTo = new CalDateTime(to.UtcDateTime, "UTC", true);

        var items = new List<CalendarEventItem>();
        // Occurrences are read from scanFrom and the sequence is cut off at scanTo, so a
        // recurrence rule with no end is expanded only as far as the window.
        foreach (var occurrence in calendar.GetOccurrences<CalendarEvent>(scanFrom).TakeWhileBefore(scanTo))
        {
            if (occurrence.Source is not CalendarEvent ev)
            {
                continue;
            }
            if (string.Equals(ev.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var start = ToOffset(occurrence.Period.StartTime);
            // An occurrence with no end time is treated as zero-length at its start.
            var end = occurrence.Period.EffectiveEndTime is { } e ? ToOffset(e) : start;
            // Keeps anything that overlaps the window. With from at 00:00, an occurrence from
            // 23:00 to 01:00 starts before from but ends after it, so it stays. One that ends
            // exactly at from is dropped, and so is one that starts at or after to.
            if (start >= to || (end <= from && start < from))
            {
                continue;
            }
            items.Add(new CalendarEventItem(
                accountId,
                string.IsNullOrWhiteSpace(ev.Summary) ? "(busy)" : ev.Summary.Trim(),
                start, end, ev.IsAllDay,
                string.IsNullOrWhiteSpace(ev.Location) ? null : ev.Location.Trim(),
                ev.Url?.ToString()));
        }
        // Sorting here gives a chronological list whatever order the occurrences came in.
        return items.OrderBy(r => r.Start).ToList();
    }

    private static DateTimeOffset ToOffset(CalDateTime value)
    {
        // Date-only values become local midnight on their calendar day.
        if (!value.HasTime)
        {
            // Floating all-day date: treat its calendar day as local time.
            return new DateTimeOffset(value.Date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));
        }
        // Floating times keep their wall-clock value as local time; any other value becomes its
        // UTC instant with a zero offset.
        if (value.IsFloating)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Local));
        }
        return new DateTimeOffset(value.AsUtc, TimeSpan.Zero);
    }
}
