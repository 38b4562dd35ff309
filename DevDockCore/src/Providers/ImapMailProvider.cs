/*
 * Reads an IMAP inbox with MailKit: logs in with the account's settings, counts the unread
 * messages and summarises the newest of them, newest first. The instance method takes the password
 * from the secret store; FetchAsync takes it directly, so a login can be tried before anything is
 * saved.
 */
using DevDock.Core.Models;
using DevDock.Core.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace DevDock.Core.Providers;

/// <summary>Unread mail of an IMAP inbox.</summary>
public sealed class ImapMailProvider : IMailProvider
{
    private const int PreviewLength = 140;

    private readonly ISecretStore _secrets;

    public ImapMailProvider(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    public Task<MailSnapshot> GetMailAsync(AccountConfig account, int maxItems, CancellationToken ct)
    {
        var password = _secrets.Get(SecretKeys.ImapPassword(account.Id))
                       ?? throw new InvalidOperationException("No password is stored for this account; remove it and add it again.");
        return FetchAsync(account, password, maxItems, ct);
    }

    /// <summary>Logs in and returns the inbox's unread count and up to <paramref name="maxItems"/>
    /// of its newest unread messages.</summary>
    public static async Task<MailSnapshot> FetchAsync(AccountConfig account, string password, int maxItems, CancellationToken ct)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(account.ImapHost, account.ImapPort,
            account.ImapUseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, ct);
        await client.AuthenticateAsync(account.Username, password, ct);
        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadOnly, ct);

        var unread = await inbox.SearchAsync(SearchQuery.NotSeen, ct);
        var newest = unread.OrderByDescending(u => u.Id).Take(Math.Max(0, maxItems)).ToList();
        var items = new List<MailMessageSummary>();
        if (newest.Count > 0)
        {
            var summaries = await inbox.FetchAsync(newest,
                MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.PreviewText, ct);
            foreach (var m in summaries)
            {
                var sender = m.Envelope?.From.Mailboxes.FirstOrDefault();
                var preview = m.PreviewText?.Trim() ?? "";
                items.Add(new MailMessageSummary(
                    m.Envelope?.Subject is { Length: > 0 } subject ? subject : "(no subject)",
                    sender is null ? "" : !string.IsNullOrEmpty(sender.Name) ? sender.Name : sender.Address,
                    m.Envelope?.Date ?? m.InternalDate ?? DateTimeOffset.MinValue,
                    preview.Length > PreviewLength ? preview[..PreviewLength] : preview,
                    account.WebMailUrl));
            }
        }
        await client.DisconnectAsync(true, ct);
        return new MailSnapshot(unread.Count, items.OrderByDescending(i => i.Received).ToList());
    }
}
