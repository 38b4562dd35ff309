/*
 * Refreshes every given account at once and picks the provider calls by account kind. IMAP gives
 * only mail, a published calendar feed gives only events, and the cloud office mailbox gives both.
 * Each account's outcome, including any failure message, becomes one result, so one broken account
 * does not stop the others. Only cancellation of the caller's token escapes.
 */
using DevDock.Core.Models;
using DevDock.Core.Providers;

namespace DevDock.Core.Services;

/// <summary>Fetches mail + calendar for a batch of accounts in parallel and reports each one's result.</summary>
public sealed class AccountRefresher
{
    private readonly ImapMailProvider _imap;
    private readonly GraphProvider _graph;
    private readonly IcsCalendarProvider _ics;

    public AccountRefresher(ImapMailProvider imap, GraphProvider graph, IcsCalendarProvider ics)
    {
        _imap = imap;
        _graph = graph;
        _ics = ics;
    }

    public Task<AccountRefreshResult[]> RefreshAllAsync(
        IEnumerable<AccountConfig> accounts, int mailItems, int daysAhead, CancellationToken ct)
    {
        // The window begins at local midnight today and spans at least one day, so a daysAhead of
        // 0 or -3 still gives one day.
        var from = new DateTimeOffset(DateTime.Today);
        var to = from.AddDays(Math.Max(1, daysAhead));
        // Task.WhenAll returns the results in the same order as the input accounts.
        return Task.WhenAll(accounts.Select(a => RefreshAsync(a, mailItems, from, to, ct)));
    }

    public async Task<AccountRefreshResult> RefreshAsync(
        AccountConfig account, int mailItems, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        MailSnapshot? mail = null;
        IReadOnlyList<CalendarEventItem> events = [];
        try
        {
            switch (account.Kind)
            {
                case AccountKind.Imap:
                    mail = await _imap.GetMailAsync(account, mailItems, ct);
                    break;
                case AccountKind.Microsoft365:
                    // Mail and calendar are independent; run both at once.
                    var mailTask = _graph.GetMailAsync(account, mailItems, ct);
                    var eventsTask = _graph.GetEventsAsync(account, from, to, ct);
                    mail = await mailTask;
                    events = await eventsTask;
                    break;
                case AccountKind.IcsCalendar:
                    events = await _ics.GetEventsAsync(account, from, to, ct);
                    break;
            }
            return new AccountRefreshResult(account, mail, events, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's own token was cancelled; any other
            // OperationCanceledException falls to the general catch and is reported as an ordinary
            // error.
            throw;
        }
        catch (Exception ex)
        {
            // Whatever was fetched before the failure is kept, so a failed calendar request in the
            // mailbox case still returns the mail already read.
            return new AccountRefreshResult(account, mail, events, ex.Message);
        }
    }
}
