/*
 * Manages the configured accounts on a page. Each stored account appears as a row, and one reused
 * dialog adds an IMAP, Microsoft 365 or ICS calendar account after a kind-specific check: a test
 * fetch, an interactive sign-in, or URL normalization. On success the account goes into the config
 * store, the list is rebuilt from that store and the dashboard is refreshed. Row buttons reconnect
 * a Microsoft sign-in or remove an account along with its stored secret. Navigating here with the
 * "add" parameter opens the dialog, waiting for Loaded when the page is not yet loaded.
 */
using DevDock.Core.Models;
using DevDock.Core.Providers;
using DevDock.Core.Storage;
using DevDock.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace DevDock.Pages;

public sealed partial class AccountsPage : Page
{
    private ConfigStore Config => App.Services.Config;
    /// <summary>
    /// The Tag of each colour item holds the hex string that is saved as the account colour. A new
    /// account's default is picked by account count modulo length, so with 10 accounts 10 % 8 = 2
    /// selects the third entry.
    /// </summary>
    private static readonly (string Name, string Hex)[] Palette =
    {
        ("Blue", "#3B82F6"), ("Green", "#22C55E"), ("Orange", "#F97316"), ("Purple", "#A855F7"),
        ("Red", "#EF4444"), ("Teal", "#14B8A6"), ("Pink", "#EC4899"), ("Amber", "#EAB308"),
    };
    /// <summary>
    /// PresetBox items are added in this order and its SelectedIndex indexes this array, so the two
    /// must stay aligned. Entry 0 is the manual choice and fills nothing.
    /// </summary>
    private static readonly (string Name, string Host, int Port, string Note, string? WebMail)[] ImapPresets =
    {
        ("Custom", "", 993, "", null),
        ("Gmail / Google Workspace", "imap.gmail.com", 993, "Needs 2-step verification and an app password (myaccount.google.com → Security → App passwords).", "https://mail.google.com/"),
        ("Yahoo", "imap.mail.yahoo.com", 993, "Generate an app password in Yahoo Account Security.", "https://mail.yahoo.com/"),
        ("iCloud", "imap.mail.me.com", 993, "Use an app-specific password from appleid.apple.com.", "https://www.icloud.com/mail"),
        ("Fastmail", "imap.fastmail.com", 993, "Create an app password in Fastmail Settings → Privacy & Security.", "https://app.fastmail.com/"),
        ("Zoho", "imap.zoho.com", 993, "Enable IMAP access in Zoho Mail settings; use an app password if 2FA is on.", "https://mail.zoho.com/"),
        ("Proton (Bridge)", "127.0.0.1", 1143, "Requires Proton Mail Bridge running locally; turn off SSL (STARTTLS).", "https://mail.proton.me/"),
    };

    public AccountsPage()
    {
        InitializeComponent();
        foreach (var (name, hex) in Palette)
            ColorBox.Items.Add(new ComboBoxItem { Content = name, Tag = hex, Foreground = Formatting.Brush(hex) });
        foreach (var preset in ImapPresets)
            PresetBox.Items.Add(preset.Name);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        Reload();
        if (e.Parameter as string == "add")
        {
            // The dialog needs the page's XamlRoot, so opening is put off until Loaded when the
            // page isn't loaded yet.
            if (IsLoaded) ShowAddDialog();
            else Loaded += ShowAddDialogOnLoaded;
        }
    }

    private void ShowAddDialogOnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so that a later Loaded event does not open the dialog again.
        Loaded -= ShowAddDialogOnLoaded;
        ShowAddDialog();
    }

    private void Reload()
        => AccountsList.ItemsSource = Config.State.Accounts.Select(a => new AccountRow(a)).ToList();

    private void Add_Click(object sender, RoutedEventArgs e)
        => ShowAddDialog();

    /// <summary>
    /// Because this is async void, any failure is caught here and logged, and a page message is
    /// shown instead of letting it escape.
    /// </summary>
    private async void ShowAddDialog()
    {
        try
        {
            // The same dialog instance is reused, so every field from the previous use is reset
            // before showing.
            KindBox.SelectedIndex = 0;
            ColorBox.SelectedIndex = Config.State.Accounts.Count % Palette.Length;
            PresetBox.SelectedIndex = 0;
            NameBox.Text = HostBox.Text = UserBox.Text = PasswordBox.Password = IcsBox.Text = WebMailBox.Text = "";
            PortBox.Value = 993;
            SslBox.IsChecked = true;
            DialogError.IsOpen = false;
            UpdatePanels();
            AddDialog.XamlRoot = XamlRoot;
            await AddDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            App.LogCrash(ex);
            ShowInfo($"Could not open the dialog: {ex.Message}", InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Reads the kind from the selected item's Tag string. The Tag must match an AccountKind name,
    /// and a selection must exist, or this throws.
    /// </summary>
    private AccountKind SelectedKind => Enum.Parse<AccountKind>((string)((ComboBoxItem)KindBox.SelectedItem).Tag);

    private void KindBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePanels();

    private void UpdatePanels()
    {
        // SelectionChanged can fire while nothing is selected, and SelectedKind would fail then.
        if (KindBox.SelectedItem is null) return;
        var kind = SelectedKind;
        ImapPanel.Visibility = kind == AccountKind.Imap ? Visibility.Visible : Visibility.Collapsed;
        MsPanel.Visibility = kind == AccountKind.Microsoft365 ? Visibility.Visible : Visibility.Collapsed;
        IcsPanel.Visibility = kind == AccountKind.IcsCalendar ? Visibility.Visible : Visibility.Collapsed;
        AddDialog.PrimaryButtonText = kind == AccountKind.Microsoft365 ? "Sign in" : "Add";
    }

    private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 (manual) or -1 (no selection) only clears the hint and leaves typed values
        // alone.
        if (PresetBox.SelectedIndex <= 0)
        {
            PresetHint.Text = "";
            return;
        }
        var preset = ImapPresets[PresetBox.SelectedIndex];
        HostBox.Text = preset.Host;
        PortBox.Value = preset.Port;
        // SSL is ticked only for port 993, so a 1143 preset leaves it unchecked.
        SslBox.IsChecked = preset.Port == 993;
        PresetHint.Text = preset.Note;
        WebMailBox.Text = preset.WebMail ?? "";
        // A name the user already typed is kept and not overwritten by the preset name.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = preset.Name;
    }

    private async void AddDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling keeps the dialog open while the checks run; it closes only through Hide on
        // success. The deferral holds the click open across the awaits.
        args.Cancel = true;
        var deferral = args.GetDeferral();
        sender.IsPrimaryButtonEnabled = false;
        DialogError.IsOpen = false;
        try
        {
            var account = new AccountConfig
            {
                Kind = SelectedKind,
                DisplayName = NameBox.Text.Trim(),
                Color = (string)((ComboBoxItem)ColorBox.SelectedItem).Tag,
            };
            switch (account.Kind)
            {
                case AccountKind.Imap:
                    account.ImapHost = HostBox.Text.Trim();
                    // An empty number box reports NaN, which falls back to 993.
                    account.ImapPort = double.IsNaN(PortBox.Value) ? 993 : (int)PortBox.Value;
                    account.ImapUseSsl = SslBox.IsChecked == true;
                    account.Username = UserBox.Text.Trim();
                    account.WebMailUrl = string.IsNullOrWhiteSpace(WebMailBox.Text) ? null : WebMailBox.Text.Trim();
                    if (string.IsNullOrEmpty(PasswordBox.Password))
                        throw new InvalidOperationException("Password is required.");
                    // A one-item fetch with a 30-second timeout checks host and credentials before
                    // anything is stored. Any failure jumps to the catch, which shows the message
                    // inside the dialog.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        await ImapMailProvider.FetchAsync(account, PasswordBox.Password, 1, cts.Token);
                    // The password is stored under a key derived from the account Id, and only
                    // after the test fetch succeeds.
                    App.Services.Secrets.Set(SecretKeys.ImapPassword(account.Id), PasswordBox.Password);
                    if (account.DisplayName.Length == 0) account.DisplayName = account.Username;
                    break;
                case AccountKind.Microsoft365:
                    // A null client id is passed as an empty string.
                    var (homeId, username) = await App.Services.MicrosoftAuth.SignInAsync(Config.Settings.MicrosoftClientId ?? "", CancellationToken.None);
                    // The same signed-in identity cannot be added twice; matching is by home
                    // account id.
                    if (Config.State.Accounts.Any(a => a.MsalHomeAccountId == homeId))
                        throw new InvalidOperationException($"{username} is already added.");
                    account.MsalHomeAccountId = homeId;
                    account.Username = username;
                    account.WebMailUrl = "https://outlook.office.com/mail/";
                    if (account.DisplayName.Length == 0) account.DisplayName = username;
                    break;
                case AccountKind.IcsCalendar:
                    // NormalizeUrl validates the address and supplies the host for a default name,
                    // but the trimmed raw text is what gets stored.
                    var ics = IcsCalendarProvider.NormalizeUrl(IcsBox.Text);
                    account.IcsUrl = IcsBox.Text.Trim();
                    if (account.DisplayName.Length == 0) account.DisplayName = ics.Host;
                    break;
            }
            Config.AddAccount(account);
            Reload();
            sender.Hide();
            // Not awaited, so the refresh runs on after the handler returns.
            App.Services.Dashboard.RefreshAsync();
        }
        catch (Exception ex)
        {
            DialogError.Message = ex.Message;
            DialogError.IsOpen = true;
        }
        finally
        {
            // On both success and failure the button is re-enabled and the deferral completed,
            // releasing the dialog.
            sender.IsPrimaryButtonEnabled = true;
            deferral.Complete();
        }
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // Only rows whose account has a home account id proceed; anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not AccountRow { Account.MsalHomeAccountId: { } home } row) return;
        try
        {
            // Passes forceInteractive: true with the stored home id to get a token again for this
            // account.
            await App.Services.MicrosoftAuth.GetAccessTokenAsync(Config.Settings.MicrosoftClientId ?? "", home, forceInteractive: true, CancellationToken.None);
            ShowInfo($"{row.Account.DisplayName} reconnected.", InfoBarSeverity.Success);
            App.Services.Dashboard.RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowInfo(ex.Message, InfoBarSeverity.Error);
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not AccountRow { Account: { } account }) return;
        var dialog = new ContentDialog
        {
            Title = $"Remove {account.DisplayName}?",
            Content = "Its stored password / sign-in is deleted from this PC. Nothing changes in the mailbox itself.",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The IMAP password key is removed for every kind of account before any sign-out.
        App.Services.Secrets.Remove(SecretKeys.ImapPassword(account.Id));
        if (account.MsalHomeAccountId is not null && !string.IsNullOrEmpty(Config.Settings.MicrosoftClientId))
        {
            // Sign-out errors are swallowed so the account is still removed locally.
            try { await App.Services.MicrosoftAuth.SignOutAsync(Config.Settings.MicrosoftClientId, account.MsalHomeAccountId); }
            catch { }
        }
        Config.RemoveAccount(account.Id);
        Reload();
        // Calls SyncAccounts here, whereas adding and reconnecting call RefreshAsync.
        App.Services.Dashboard.SyncAccounts();
    }

    /// <summary>
    /// Reuses the single page-level info bar, replacing any earlier message.
    /// </summary>
    private void ShowInfo(string message, InfoBarSeverity severity)
    {
        PageInfo.Message = message;
        PageInfo.Severity = severity;
        PageInfo.IsOpen = true;
    }
}
