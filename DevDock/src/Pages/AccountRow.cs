/*
 * Builds from one account's configuration the fixed values a row in the accounts list shows: name,
 * accent brush, a one-line details text by kind, and whether reconnect applies, which is only for
 * Microsoft 365. These values are computed once in the constructor and do not follow later edits
 * to the account.
 */
using DevDock.Core.Models;
using DevDock.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DevDock.Pages;

public sealed class AccountRow
{
    public AccountRow(AccountConfig account)
    {
        Account = account;
        Name = account.DisplayName;
        Accent = Formatting.Brush(account.Color);
        CanReconnect = account.Kind == AccountKind.Microsoft365;
        // Kinds other than the three listed get empty details.
        Details = account.Kind switch
        {
            AccountKind.Imap => $"IMAP · {account.Username} @ {account.ImapHost}:{account.ImapPort}",
            AccountKind.Microsoft365 => "Microsoft 365 · " + account.Username,
            AccountKind.IcsCalendar => "Calendar feed · " + account.IcsUrl,
            _ => "",
        };
    }

    public AccountConfig Account { get; }
    public string Name { get; }
    public SolidColorBrush Accent { get; }
    public bool CanReconnect { get; }
    public string Details { get; }
}
