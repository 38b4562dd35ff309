/*
 * Tests the ICS calendar provider in two ways. A feed served by FileServer is refreshed through
 * the AccountRefresher and expanded into agenda events, and NormalizeUrl's mapping and refusal of
 * feed addresses are checked. All times are relative to today, so the test holds on any day.
 */
using DevDock.Core.Models;
using DevDock.Core.Providers;

namespace DevDock.Core.Tests;

public class IcsCalendarTests
{
    /// <summary>
    /// The value has no zone suffix, so the feed states local times, which is why the assertion
    /// compares LocalDateTime.
    /// </summary>
    private static string Utc(int days, int hour) => DateTime.Today.AddDays(days).AddHours(hour).ToString("yyyyMMdd'T'HHmmss");

    private static string Date(int days) => DateTime.Today.AddDays(days).ToString("yyyyMMdd");

    [Fact]
    public async Task Refresh_expands_the_feed_into_the_agenda_window()
    {
        using var dir = new TempDir();
        // The feed holds a weekly standup from tomorrow for four weeks and an override moving the
        // day 8 occurrence to 11:00. It also holds a cancelled event, an untitled all-day event on
        // day 3 and an event on day 20.
        File.WriteAllText(dir.File("feed.ics"), string.Join("\r\n",
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//DevDock tests//EN",
            "BEGIN:VEVENT", "UID:standup", $"DTSTART:{Utc(1, 9)}", $"DTEND:{Utc(1, 10)}", "RRULE:FREQ=WEEKLY;COUNT=4",
            "SUMMARY:Standup", "LOCATION: Room 1 ", "END:VEVENT",
            "BEGIN:VEVENT", "UID:standup", $"RECURRENCE-ID:{Utc(8, 9)}", $"DTSTART:{Utc(8, 11)}", $"DTEND:{Utc(8, 12)}",
            "SUMMARY:Standup (moved)", "END:VEVENT",
            "BEGIN:VEVENT", "UID:cancelled", $"DTSTART:{Utc(2, 10)}", $"DTEND:{Utc(2, 11)}", "STATUS:CANCELLED",
            "SUMMARY:Cancelled", "END:VEVENT",
            "BEGIN:VEVENT", "UID:holiday", $"DTSTART;VALUE=DATE:{Date(3)}", $"DTEND;VALUE=DATE:{Date(4)}", "END:VEVENT",
            "BEGIN:VEVENT", "UID:later", $"DTSTART:{Utc(20, 9)}", $"DTEND:{Utc(20, 10)}", "SUMMARY:Later", "END:VEVENT",
            "END:VCALENDAR"));
        using var server = new FileServer(dir.File("feed.ics"));
        var feed = new AccountConfig { Kind = AccountKind.IcsCalendar, IcsUrl = server.Url + "feed.ics" };
        var broken = new AccountConfig { Kind = AccountKind.IcsCalendar, IcsUrl = "ftp://example.com/feed.ics" };

        // One result comes back per account, in order, and the bad URL becomes that account's
        // Error instead of failing the whole call.
        var results = await Fixtures.Refresher(new HttpClient()).RefreshAllAsync([feed, broken], 5, 14, CancellationToken.None);

        var events = results[0].Events;
        Assert.Null(results[0].Error);
        // The cancelled event is dropped, the untitled all-day event shows as "(busy)" and the
        // moved occurrence replaces the original. The standups on days 15 and 22 and the day 20
        // event fall outside the window.
        Assert.Equal(["Standup", "(busy)", "Standup (moved)"], events.Select(e => e.Title));
        Assert.Equal([DateTime.Today.AddDays(1).AddHours(9), DateTime.Today.AddDays(3), DateTime.Today.AddDays(8).AddHours(11)],
            events.Select(e => e.Start.LocalDateTime));
        Assert.Equal((false, true, false), (events[0].IsAllDay, events[1].IsAllDay, events[2].IsAllDay));
        // The location comes back trimmed, and each event carries its account's Id.
        Assert.Equal(("Room 1", feed.Id), (events[0].Location, events[0].AccountId));
        Assert.Null(results[0].Mail);
        Assert.Equal("Not a valid calendar URL: ftp://example.com/feed.ics", results[1].Error);
    }

    /// <summary>
    /// webcal and webcals become https regardless of case, surrounding spaces are trimmed and the
    /// query is kept; http and https pass through.
    /// </summary>
    [Theory]
    [InlineData("webcal://example.com/cal.ics?x=1", "https://example.com/cal.ics?x=1")]
    [InlineData(" WEBCALS://example.com/cal.ics ", "https://example.com/cal.ics")]
    [InlineData("https://example.com/cal.ics", "https://example.com/cal.ics")]
    [InlineData("http://example.com/cal.ics", "http://example.com/cal.ics")]
    public void NormalizeUrl_maps_webcal_to_https(string raw, string expected)
    {
        Assert.Equal(new Uri(expected), IcsCalendarProvider.NormalizeUrl(raw));
    }

    [Theory]
    [InlineData("", "Calendar URL is empty.")]
    [InlineData("example.com/cal.ics", "Not a valid calendar URL: example.com/cal.ics")]
    [InlineData("webcal:/example.com", "Not a valid calendar URL: webcal:/example.com")]
    public void NormalizeUrl_refuses_other_addresses(string raw, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => IcsCalendarProvider.NormalizeUrl(raw)).Message);
    }
}
