/*
 * Backs the dashboard. DashboardViewModel keeps one AccountCardViewModel per configured account,
 * refreshes them all through AccountRefresher, and builds a date-ordered agenda from their events.
 * Cards are reused by account id across syncs, so their last results survive. RefreshAsync pairs
 * each result with its card by index. The other classes turn results into display text; only the
 * card raises change events, because its values are replaced on every refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DevDock.Core.Models;
using DevDock.Core.Services;
using DevDock.Core.Storage;
using Microsoft.UI.Xaml.Media;

namespace DevDock.ViewModels;

/// <summary>The dashboard: one card per configured account and the agenda of coming events.
/// It lives as long as the app, so the page shows the last refresh again after navigation.</summary>
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Mail items per account and days of agenda asked for on each refresh.
    /// </summary>
    private const int MailItems = 5;
    private const int AgendaDays = 7;

    private readonly ConfigStore _config;
    private readonly AccountRefresher _refresher;
    private bool _isRefreshing;
    private string _lastUpdated = "";

    public DashboardViewModel(ConfigStore config, AccountRefresher refresher)
    {
        _config = config;
        _refresher = refresher;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<AccountCardViewModel> Accounts { get; } = [];

    public ObservableCollection<EventViewModel> Agenda { get; } = [];

    public bool HasAccounts => Accounts.Count > 0;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => Set(ref _isRefreshing, value);
    }

    public string LastUpdated
    {
        get => _lastUpdated;
        private set => Set(ref _lastUpdated, value);
    }

    /// <summary>Keeps one card per configured account, in the configured order.</summary>
    public void SyncAccounts()
    {
        // Reuses the existing card for an account id so its last results stay; new accounts get a
        // fresh card.
        var cards = _config.State.Accounts
            .Select(a => Accounts.FirstOrDefault(c => c.Account.Id == a.Id) ?? new AccountCardViewModel(a))
            .ToList();
        // Cards compare by reference, so the collection is rebuilt only when accounts were added,
        // removed or reordered.
        if (!cards.SequenceEqual(Accounts))
        {
            Accounts.Clear();
            foreach (var card in cards) Accounts.Add(card);
            // Events whose card is gone are dropped here, so the agenda shows no removed account.
            foreach (var stale in Agenda.Where(e => !cards.Contains(e.Card)).ToList()) Agenda.Remove(stale);
        }
        // Raised every time, because HasAccounts is computed and has no setter to raise it.
        OnPropertyChanged(nameof(HasAccounts));
    }

    /// <summary>Refreshes every account and fills the cards and the agenda.</summary>
    public async Task RefreshAsync()
    {
        // A call made while a refresh runs returns at once and does not wait for it.
        if (IsRefreshing) return;
        SyncAccounts();
        IsRefreshing = true;
        try
        {
            // A snapshot, because SyncAccounts may rebuild Accounts during the await; the loop
            // pairs results[i] with cards[i], so results must follow the order of the accounts
            // passed.
            var cards = Accounts.ToList();
            var results = await _refresher.RefreshAllAsync(cards.Select(c => c.Account), MailItems, AgendaDays, CancellationToken.None);
            var events = new List<(CalendarEventItem Item, AccountCardViewModel Card)>();
            for (var i = 0; i < results.Length; i++)
            {
                cards[i].Apply(results[i]);
                events.AddRange(results[i].Events.Select(e => (e, cards[i])));
            }
            // The agenda is rebuilt from scratch on each refresh.
            Agenda.Clear();
            DateTime? day = null;
            // Sorted by start, and the first event of each local day gets a header: starts on
            // Monday 09:00, Monday 14:00 and Tuesday 08:00 give true, false, true.
            foreach (var (item, card) in events.OrderBy(e => e.Item.Start))
            {
                // Grouped by local date, so a UTC start late in the day can fall on the next local
                // day.
                var start = item.Start.LocalDateTime.Date;
                Agenda.Add(new EventViewModel(item, card, start != day));
                day = start;
            }
            // Short time pattern of the current culture.
            LastUpdated = $"Updated {DateTime.Now:t}";
        }
        finally
        {
            // Cleared even when a refresh throws, so later refreshes are not blocked.
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Raises PropertyChanged only on a real change; CallerMemberName supplies the property name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One account's card: unread count, newest unread mail and the last error.</summary>
public sealed class AccountCardViewModel : INotifyPropertyChanged
{
    public AccountCardViewModel(AccountConfig account)
    {
        Account = account;
        Accent = Formatting.Brush(account.Color);
        InboxLink = Formatting.Link(account.WebMailUrl);
        // Any kind other than IMAP and Microsoft 365 is labelled Calendar.
        KindLabel = account.Kind switch
        {
            AccountKind.Imap => "IMAP mail",
            AccountKind.Microsoft365 => "Microsoft 365",
            _ => "Calendar",
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AccountConfig Account { get; }
    public string Name => Account.DisplayName;
    public string KindLabel { get; }
    public SolidColorBrush Accent { get; }
    public Uri? InboxLink { get; }
    public string UnreadText { get; private set; } = "";
    public IReadOnlyList<MailItemViewModel> Messages { get; private set; } = [];
    public string Status { get; private set; } = "Not refreshed yet";
    public bool HasError { get; private set; }

    public void Apply(AccountRefreshResult result)
    {
        HasError = result.Error is not null;
        // No mail result gives an empty unread text and no messages.
        UnreadText = result.Mail is { } mail ? $"{mail.UnreadCount} unread" : "";
        Messages = result.Mail?.Messages.Select(m => new MailItemViewModel(m)).ToList() ?? [];
        // Priority: the error text, then "No unread mail" for a count of 0, then an event count
        // for calendar feeds, else empty; an IMAP result with 3 unread and no error gets an empty
        // status.
        Status = result.Error
                 ?? (result.Mail is { UnreadCount: 0 } ? "No unread mail"
                     : Account.Kind == AccountKind.IcsCalendar ? $"{result.Events.Count} upcoming events" : "");
        // Raised by hand for each property, because their setters are plain private ones.
        foreach (var name in new[] { nameof(HasError), nameof(UnreadText), nameof(Messages), nameof(Status) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>One unread message on a card.</summary>
public sealed class MailItemViewModel(MailMessageSummary message)
{
    public string From { get; } = message.From;
    public string Subject { get; } = message.Subject;
    /// <summary>
    /// Mail from today shows the short time; older mail shows the day and short month name.
    /// </summary>
    public string When { get; } = message.Received.LocalDateTime.Date == DateTime.Today
        ? message.Received.LocalDateTime.ToString("t") : message.Received.LocalDateTime.ToString("d MMM");
    public Uri? Link { get; } = Formatting.Link(message.Link);
}

/// <summary>One event of the agenda; the first event of a day carries the day's header.</summary>
public sealed class EventViewModel(CalendarEventItem item, AccountCardViewModel card, bool showDayHeader)
{
    public AccountCardViewModel Card { get; } = card;
    public bool ShowDayHeader { get; } = showDayHeader;
    /// <summary>
    /// Today, Tomorrow, or else the weekday with day and full month name, all in local time.
    /// </summary>
    public string Day { get; } = item.Start.LocalDateTime.Date == DateTime.Today ? "Today"
        : item.Start.LocalDateTime.Date == DateTime.Today.AddDays(1) ? "Tomorrow"
        : item.Start.LocalDateTime.ToString("dddd d MMMM");
    public string Title { get; } = item.Title;
    /// <summary>
    /// All-day events show no times; others show local start and end in short time.
    /// </summary>
    public string Time { get; } = item.IsAllDay ? "All day"
        : $"{item.Start.LocalDateTime:t} – {item.End.LocalDateTime:t}";
    public string AccountName => Card.Name;
    public SolidColorBrush Accent => Card.Accent;
    public string? Location { get; } = item.Location;
    public bool HasLocation => Location is not null;
    public Uri? Link { get; } = Formatting.Link(item.Link);
}
