/*
 * Tests Microsoft 365 sign-in and Graph refresh against MicrosoftCloudStub, an HttpClient handler
 * that answers from the cloud.json the constructor writes. xUnit makes a new instance for each
 * test, so each test gets a fresh directory, stub, secret store and auth service; Dispose removes
 * the directory. A second auth service over the same HttpClient and secret store stands in for an
 * app restart.
 */
using System.Text.Json.Nodes;
using DevDock.Core.Models;
using DevDock.Core.Providers;
using DevDock.Stubs;

namespace DevDock.Core.Tests;

public sealed class MicrosoftTests : IDisposable
{
    private const string ClientId = "5a1f3c0e-7d2b-4e7a-9c55-2f0d6b8e4a10";
    private readonly TempDir _dir = new();
    private readonly MicrosoftCloudStub _cloud;
    private readonly HttpClient _http;
    private readonly MemorySecretStore _secrets = new();
    private readonly MicrosoftAuthService _auth;

    public MicrosoftTests()
    {
        // Walks up from the test output folder until a parent holds a stubs folder, then uses that
        // folder.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs)!;
        stubs = Path.Combine(stubs, "stubs");
        // Prepending puts the stub programs ahead of system ones; the check keeps later test
        // instances from adding the folder again.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SUDO_USER", null); // MSAL opens no browser for a process started with sudo

        // Builds a Graph-shaped message; hoursAgo also ends its webLink, so a link shows which
        // message it came from.
        static JsonObject Message(string subject, string name, int hoursAgo, bool read) => new()
        {
            ["subject"] = subject, ["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = name, ["address"] = "x@example.com" } },
            ["receivedDateTime"] = DateTime.UtcNow.AddHours(-hoursAgo).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["isRead"] = read,
            ["bodyPreview"] = subject + " preview", ["webLink"] = "https://outlook.example/" + hoursAgo,
        };
        // Builds a Graph-shaped event whose times carry no offset and name UTC as their time zone,
        // with an empty location name.
        static JsonObject Event(string subject, DateTime start, DateTime end, bool allDay = false, bool cancelled = false) => new()
        {
            ["subject"] = subject, ["isAllDay"] = allDay, ["isCancelled"] = cancelled,
            ["start"] = new JsonObject { ["dateTime"] = start.ToString("yyyy-MM-ddTHH:mm:ss.0000000"), ["timeZone"] = "UTC" },
            ["end"] = new JsonObject { ["dateTime"] = end.ToString("yyyy-MM-ddTHH:mm:ss.0000000"), ["timeZone"] = "UTC" },
            ["location"] = new JsonObject { ["displayName"] = "" }, ["webLink"] = "https://outlook.example/event",
        };
        // Today is taken in UTC because the events state UTC times.
        var today = DateTime.UtcNow.Date;
        // Three unread messages, from 30, 1 and 5 hours ago, plus one read message are listed out
        // of order. The events are a review on day 2, a cancelled meeting on day 1, an all-day
        // holiday on day 1 and a meeting 40 days out.
        File.WriteAllText(_dir.File("cloud.json"), new JsonObject
        {
            ["user"] = new JsonObject { ["oid"] = "00000000-0000-0000-0000-0000000000aa", ["tid"] = "9188040d-6c67-4c5b-b112-36a304b66dad",
                ["name"] = "Test User", ["username"] = "test.user@example.com" },
            ["messages"] = new JsonArray(Message("Oldest unread", "Ann", 30, false), Message("Seen", "Ben", 2, true),
                Message("Newest unread", "Cid", 1, false), Message("Middle unread", "Dee", 5, false)),
            ["events"] = new JsonArray(Event("Review", today.AddDays(2).AddHours(14), today.AddDays(2).AddHours(15)),
                Event("Dropped", today.AddDays(1).AddHours(9), today.AddDays(1).AddHours(10), cancelled: true),
                Event("Holiday", today.AddDays(1), today.AddDays(2), allDay: true),
                Event("Next month", today.AddDays(40), today.AddDays(40).AddHours(1))),
        }.ToJsonString());
        _cloud = new MicrosoftCloudStub(_dir.File("cloud.json"));
        _http = new HttpClient(_cloud);
        _auth = new MicrosoftAuthService(_http, _secrets);
    }

    public void Dispose() => _dir.Dispose();

    private async Task<AccountConfig> SignInAsync()
    {
        var (home, username) = await _auth.SignInAsync(ClientId, CancellationToken.None);
        return new AccountConfig { Kind = AccountKind.Microsoft365, MsalHomeAccountId = home, Username = username };
    }

    private Task<AccountRefreshResult[]> RefreshAsync(params AccountConfig[] accounts) =>
        Fixtures.Refresher(_http, _secrets, _auth, ClientId).RefreshAllAsync(accounts, 2, 7, CancellationToken.None);

    [Fact]
    public async Task Signed_in_account_refreshes_mail_and_calendar_from_Graph()
    {
        var account = await SignInAsync();
        var results = await RefreshAsync(account, new AccountConfig { Kind = AccountKind.Microsoft365 });

        // The home account id is the user's oid and tid joined by a dot.
        Assert.Equal(("00000000-0000-0000-0000-0000000000aa.9188040d-6c67-4c5b-b112-36a304b66dad", "test.user@example.com"),
            (account.MsalHomeAccountId, account.Username));
        Assert.Null(results[0].Error);
        Assert.Equal(3, results[0].Mail!.UnreadCount);
        // The read message is left out, and only the newest two unread messages are listed.
        Assert.Equal(["Newest unread", "Middle unread"], results[0].Mail!.Messages.Select(m => m.Subject));
        Assert.Equal(("Cid", "Newest unread preview", "https://outlook.example/1"),
            (results[0].Mail!.Messages[0].From, results[0].Mail!.Messages[0].Preview, results[0].Mail!.Messages[0].Link));
        // The cancelled event and the one 40 days out are dropped, and the all-day holiday sorts
        // before the review.
        Assert.Equal([("Holiday", true), ("Review", false)], results[0].Events.Select(e => (e.Title, e.IsAllDay)));
        Assert.Equal(DateTime.UtcNow.Date.AddDays(1), results[0].Events[0].Start.DateTime);
        // An empty location name comes back as null.
        Assert.Null(results[0].Events[1].Location);

        // The second account never signed in, so its refresh reports the SignInRequiredException
        // message.
        Assert.Equal(new SignInRequiredException().Message, results[1].Error);
    }

    [Fact]
    public async Task The_sign_in_survives_a_restart_and_ends_with_sign_out()
    {
        var account = await SignInAsync();
        var restarted = new MicrosoftAuthService(_http, _secrets);
        // The new service gets a token without signing in, so the sign-in outlives the service
        // that made it.
        Assert.NotEmpty(await restarted.GetAccessTokenAsync(ClientId, account.MsalHomeAccountId!, forceInteractive: false, CancellationToken.None));

        await restarted.SignOutAsync(ClientId, account.MsalHomeAccountId!);

        // After sign-out the silent token request throws, and a refresh reports that sign-in is
        // required.
        await Assert.ThrowsAsync<SignInRequiredException>(() =>
            restarted.GetAccessTokenAsync(ClientId, account.MsalHomeAccountId!, false, CancellationToken.None));
        var results = await Fixtures.Refresher(_http, _secrets, new MicrosoftAuthService(_http, _secrets), ClientId)
            .RefreshAllAsync([account], 2, 7, CancellationToken.None);
        Assert.Equal(new SignInRequiredException().Message, results[0].Error);
    }

    [Fact]
    public async Task A_rejected_token_becomes_the_Graph_error_and_reconnect_signs_in_again()
    {
        var account = await SignInAsync();
        // From here the stub rejects the issued token, which the refresh reports as a Graph 401
        // error.
        _cloud.RevokeAccessTokens();

        var error = (await RefreshAsync(account))[0].Error;
        // Forcing interactive sign-in gets a new token, after which the refresh succeeds.
        await _auth.GetAccessTokenAsync(ClientId, account.MsalHomeAccountId!, forceInteractive: true, CancellationToken.None);

        Assert.Equal("Graph 401: Access token is missing or invalid.", error);
        Assert.Null((await RefreshAsync(account))[0].Error);
    }
}
