/*
 * Keeps the whole application state in one indented JSON file inside the given directory. The
 * state is loaded once at construction and the file is rewritten in full on every Save. Adding or
 * removing an account changes State in memory and then saves right away, and Changed is raised
 * after each write.
 */
using System.IO;
using System.Text.Json;
using DevDock.Core.Models;

namespace DevDock.Core.Storage;

public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Lock _gate = new();

    public ConfigStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "devdock.json");
        State = Load();
        // Migrate's result decides whether upgraded settings are written back; a store that has no
        // file yet stays unwritten until the first explicit Save.
        if (State.Settings.Migrate() && File.Exists(_path))
        {
            Save();
        }
    }

    public AppState State { get; }

    public AppSettings Settings => State.Settings;

    public event EventHandler? Changed;

    public void Save()
    {
        using (_gate.EnterScope())
        {
            // Writing to a side file and then moving it over the real one keeps a half-written
            // file from replacing the last complete copy.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State, JsonOptions));
            File.Move(tmp, _path, overwrite: true);
        }
        // Raised after the lock is released, so handlers run outside the write.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void AddAccount(AccountConfig account)
    {
        State.Accounts.Add(account);
        Save();
    }

    public void RemoveAccount(string id)
    {
        State.Accounts.RemoveAll(a => a.Id == id);
        Save();
    }

    private AppState Load()
    {
        if (!File.Exists(_path))
        {
            return new AppState();
        }
        try
        {
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(_path), JsonOptions) ?? new AppState();
        }
        catch (JsonException)
        {
            // A file that fails to parse is copied aside to ".corrupt" before defaults are
            // returned, because the next Save would otherwise overwrite it.
            File.Copy(_path, _path + ".corrupt", overwrite: true);
            return new AppState();
        }
    }
}

public static class SecretKeys
{
    public static string ImapPassword(string accountId) => $"imap:{accountId}";
}
