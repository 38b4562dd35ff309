/*
 * Tests ConfigStore, which keeps accounts and settings in devdock.json in the directory it is
 * given. It covers a save and reload round trip, account removal, the Changed event, migration of
 * an older file and recovery from a corrupt one. Each test uses a fresh TempDir.
 */
using DevDock.Core.Models;
using DevDock.Core.Storage;

namespace DevDock.Core.Tests;

public class ConfigStoreTests
{
    [Fact]
    public void Accounts_and_settings_survive_a_reload_and_removal()
    {
        using var dir = new TempDir();
        var store = new ConfigStore(dir.Path);
        // Constructing a store does not create the file.
        Assert.False(File.Exists(dir.File("devdock.json")));
        var changes = 0;
        store.Changed += (_, _) => changes++;

        var imap = new AccountConfig { Kind = AccountKind.Imap, DisplayName = "Work", ImapHost = "mail.example.com" };
        store.AddAccount(imap);
        store.AddAccount(new AccountConfig { Kind = AccountKind.IcsCalendar, IcsUrl = "webcal://example.com/a.ics" });
        store.Settings.OpenEditorAfterCapture = false;
        store.Save();

        var reloaded = new ConfigStore(dir.Path);
        Assert.Equal([AccountKind.Imap, AccountKind.IcsCalendar], reloaded.State.Accounts.Select(a => a.Kind));
        Assert.Equal((imap.Id, "mail.example.com"), (reloaded.State.Accounts[0].Id, reloaded.State.Accounts[0].ImapHost));
        Assert.False(reloaded.Settings.OpenEditorAfterCapture);
        Assert.Contains("\"Kind\": \"IcsCalendar\"", File.ReadAllText(dir.File("devdock.json")));

        reloaded.RemoveAccount(imap.Id);
        // RemoveAccount writes the file itself: a new store sees one account without a Save call.
        Assert.Single(new ConfigStore(dir.Path).State.Accounts);
        // Only events on store are counted; the removal ran on reloaded.
        Assert.Equal(3, changes);
    }

    [Fact]
    public void An_older_file_is_migrated_and_written_back()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("devdock.json"),
            """{ "Accounts": [], "Settings": { "HotkeyRegion": "", "HotkeyScreen": "Alt+F9", "ScreenshotSaveToFile": false } }""");

        var settings = new ConfigStore(dir.Path).Settings;

        // The empty region hotkey gets its default, the missing window hotkey is filled in, the
        // user's screen hotkey and save flag are kept, and the version is brought up to date.
        Assert.Equal((AppSettings.DefaultHotkeyRegion, "Alt+F9", false, AppSettings.CurrentVersion),
            (settings.HotkeyRegion, settings.HotkeyScreen, settings.ScreenshotSaveToFile, settings.Version));
        Assert.Equal(AppSettings.DefaultHotkeyWindow, settings.HotkeyWindow);
        Assert.Contains($"\"Version\": {AppSettings.CurrentVersion}", File.ReadAllText(dir.File("devdock.json")));
        // Migration wrote the file back, so a later load finds nothing left to migrate.
        Assert.False(new ConfigStore(dir.Path).Settings.Migrate());
    }

    [Fact]
    public void A_corrupt_file_is_set_aside_and_defaults_are_used()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("devdock.json"), "{ \"Accounts\": [ oops");

        var store = new ConfigStore(dir.Path);

        Assert.Empty(store.State.Accounts);
        Assert.Equal("{ \"Accounts\": [ oops", File.ReadAllText(dir.File("devdock.json.corrupt")));
    }
}
