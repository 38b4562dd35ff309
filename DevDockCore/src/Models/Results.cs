/*
 * What the providers return: an inbox snapshot with its newest unread messages, calendar events,
 * and the outcome of refreshing one account.
 */
namespace DevDock.Core.Models;

/// <summary>The inbox's unread count and its newest unread messages, newest first.</summary>
public sealed record MailSnapshot(int UnreadCount, IReadOnlyList<MailMessageSummary> Messages);

/// <summary>One unread message as the dashboard lists it.</summary>
public sealed record MailMessageSummary(string Subject, string From, DateTimeOffset Received, string? Preview, string? Link);

/// <summary>One occurrence of a calendar event.</summary>
public sealed record CalendarEventItem(string AccountId, string Title, DateTimeOffset Start, DateTimeOffset End,
    bool IsAllDay, string? Location, string? Link);

/// <summary>What one account's refresh gave: mail, events, and the error message when it failed.</summary>
public sealed record AccountRefreshResult(AccountConfig Account, MailSnapshot? Mail,
    IReadOnlyList<CalendarEventItem> Events, string? Error);
