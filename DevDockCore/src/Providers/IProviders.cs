/*
 * Contracts for fetching an account's mail snapshot and its calendar events in a time range, both
 * cancellable.
 */
using DevDock.Core.Models;

namespace DevDock.Core.Providers;

public interface IMailProvider
{
    Task<MailSnapshot> GetMailAsync(AccountConfig account, int maxItems, CancellationToken ct);
}

public interface ICalendarProvider
{
    Task<IReadOnlyList<CalendarEventItem>> GetEventsAsync(AccountConfig account, DateTimeOffset from, DateTimeOffset to, CancellationToken ct);
}
