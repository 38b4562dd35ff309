/*
 * Keeps the secrets in a dictionary loaded once from the DPAPI-protected file, and writes the
 * whole dictionary back after each change. A lock covers both the dictionary and the file write,
 * so calls from several threads do not interleave.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DevDock.Core.Storage;

namespace DevDock.Services;

/// <summary>The app's secret store: one file in the data folder, encrypted for the current Windows user
/// with DPAPI and rewritten on every change.</summary>
public sealed class ProtectedSecretStore : ISecretStore
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _secrets;

    public ProtectedSecretStore(string path)
    {
        _path = path;
        // A missing file starts an empty store, and a JSON null also gives an empty one; a file
        // that cannot be decrypted or parsed throws here.
        _secrets = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? []
            : [];
    }

    public string? Get(string key)
    {
        using (_gate.EnterScope()) return _secrets.GetValueOrDefault(key);
    }

    public void Set(string key, string secret)
    {
        using (_gate.EnterScope())
        {
            _secrets[key] = secret;
            Write();
        }
    }

    public void Remove(string key)
    {
        using (_gate.EnterScope())
        {
            // Removing a key that is not there writes nothing.
            if (_secrets.Remove(key)) Write();
        }
    }

    /// <summary>
    /// Runs under the caller's lock. No extra entropy is passed, and the CurrentUser scope ties
    /// decryption to the same Windows user.
    /// </summary>
    private void Write() => File.WriteAllBytes(_path,
        ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_secrets), null, DataProtectionScope.CurrentUser));
}
