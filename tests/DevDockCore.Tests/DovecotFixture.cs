/*
 * Starts a dovecot IMAP server in the foreground with a fresh mail store and one user, and waits
 * until it accepts connections. It then appends five dated messages, three of them unread, for
 * ImapTests to read. Dispose stops the server.
 */
using System.Diagnostics;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace DevDock.Core.Tests;

/// <summary>Starts Debian's dovecot with dovecot.conf and fills the test user's inbox.</summary>
public sealed class DovecotFixture : IDisposable
{
    public const int Port = 10143;
    private const string Root = "/tmp/devdock-imap";
    private readonly Process _dovecot;

    public DovecotFixture()
    {
        // Deleting the root first gives every run an empty mailbox, so appended messages never
        // pile up across runs.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root + "/home");
        File.SetUnixFileMode(Root + "/home", (UnixFileMode)0x3FF | UnixFileMode.StickyBit);
        File.WriteAllText(Root + "/users", "devdock:{PLAIN}secret\n");
        var exe = File.Exists("/usr/sbin/dovecot") ? "/usr/sbin/dovecot" : "dovecot";
        _dovecot = Process.Start(exe, ["-F", "-c", Path.Combine(AppContext.BaseDirectory, "dovecot.conf")]);

        using var client = new ImapClient();
        // Retries every 100 ms while the server starts. After 50 caught failures the exception
        // filter turns false, so the 51st failure escapes and fails the fixture.
        for (var attempt = 0; !client.IsConnected; attempt++)
        {
            try { client.Connect("127.0.0.1", Port, MailKit.Security.SecureSocketOptions.None); }
            catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
        }
        client.Authenticate("devdock", "secret");
        var day = DateTimeOffset.Now.Date;
        // The unread messages are the ones 4, 2 and 1 days old, which the tests expect as the
        // unread count and the listing order.
        foreach (var (subject, from, daysAgo, seen) in new[]
        {
            ("Old news", "Alice <alice@example.com>", 5, true),
            ("First unread", "Alice <alice@example.com>", 4, false),
            ("Read it", "bob@example.com", 3, true),
            ("Second unread", "bob@example.com", 2, false),
            ("Newest unread", "Carol <carol@example.com>", 1, false),
        })
        {
            var message = new MimeMessage { Subject = subject, Date = day.AddDays(-daysAgo) };
            message.From.Add(InternetAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("devdock@example.com"));
            message.Body = new TextPart("plain") { Text = $"{subject}: " + string.Concat(Enumerable.Repeat("lorem ipsum ", 20)) };
            client.Inbox.Append(message, seen ? MessageFlags.Seen : MessageFlags.None, day.AddDays(-daysAgo));
        }
        client.Disconnect(true);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not only the main process.
        _dovecot.Kill(true);
        _dovecot.WaitForExit();
    }
}
