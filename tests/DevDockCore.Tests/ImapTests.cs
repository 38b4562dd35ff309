/*
 * Runs the IMAP provider against the dovecot fixture's inbox, whose five messages set the expected
 * values. One refresh covers a working account, a wrong password, a closed port and a missing
 * stored password; direct fetches use a typed password.
 */
using DevDock.Core.Models;
using DevDock.Core.Providers;
using DevDock.Core.Storage;
using DevDock.Stubs;

namespace DevDock.Core.Tests;

public class ImapTests : IClassFixture<DovecotFixture>
{
    /// <summary>
    /// Each call makes a new AccountConfig with its own Id, so each one can hold its own stored
    /// password.
    /// </summary>
    private static AccountConfig Account(int port = DovecotFixture.Port) => new()
    {
        Kind = AccountKind.Imap, ImapHost = "127.0.0.1", ImapPort = port, ImapUseSsl = false,
        Username = "devdock", WebMailUrl = "https://mail.example.com/",
    };

    [Fact]
    public async Task Refresh_returns_the_unread_count_and_the_newest_unread_messages()
    {
        var secrets = new MemorySecretStore();
        AccountConfig good = Account(), wrongPassword = Account(), closedPort = Account(1);
        secrets.Set(SecretKeys.ImapPassword(good.Id), "secret");
        secrets.Set(SecretKeys.ImapPassword(wrongPassword.Id), "wrong");
        secrets.Set(SecretKeys.ImapPassword(closedPort.Id), "secret");
        // No password is stored for this account, so the provider reports that instead of trying
        // to log in.
        var noPassword = Account();

        var results = await Fixtures.Refresher(new HttpClient(), secrets)
            .RefreshAllAsync([good, wrongPassword, closedPort, noPassword], 2, 7, CancellationToken.None);

        var mail = results[0].Mail!;
        Assert.Null(results[0].Error);
        // All three unread messages are counted, but only the newest two are listed, newest first.
        Assert.Equal(3, mail.UnreadCount);
        Assert.Equal(["Newest unread", "Second unread"], mail.Messages.Select(m => m.Subject));
        // From is the display name when there is one, otherwise the bare address.
        Assert.Equal(["Carol", "bob@example.com"], mail.Messages.Select(m => m.From));
        Assert.Equal(DateTimeOffset.Now.Date.AddDays(-1), mail.Messages[0].Received);
        Assert.StartsWith("Newest unread: lorem ipsum", mail.Messages[0].Preview);
        // The preview is cut to 140 characters, and the link is the account's WebMailUrl.
        Assert.Equal(140, mail.Messages[0].Preview!.Length);
        Assert.Equal("https://mail.example.com/", mail.Messages[0].Link);
        Assert.Empty(results[0].Events);

        Assert.Contains("Authentication failed", results[1].Error);
        Assert.NotNull(results[2].Error);
        Assert.Null(results[2].Mail);
        Assert.Equal("No password is stored for this account; remove it and add it again.", results[3].Error);
    }

    [Fact]
    public async Task FetchAsync_with_the_typed_password_logs_in_without_marking_mail_read()
    {
        var snapshot = await ImapMailProvider.FetchAsync(Account(), "secret", 1, CancellationToken.None);
        // The second fetch still finds three unread messages, so reading them for previews left
        // them unseen.
        var again = await ImapMailProvider.FetchAsync(Account(), "secret", 5, CancellationToken.None);

        Assert.Equal("Newest unread", snapshot.Messages.Single().Subject);
        Assert.Equal(3, again.UnreadCount);
        Assert.Equal(3, again.Messages.Count);
    }
}
