/*
 * Stand-in for the app's DPAPI-protected secret store, which exists only on Windows: it keeps the
 * secrets in memory for the tests.
 */
using DevDock.Core.Storage;

namespace DevDock.Stubs;

/// <summary>An <see cref="ISecretStore"/> held in memory.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> _secrets = [];

    public string? Get(string key) => _secrets.GetValueOrDefault(key);

    public void Set(string key, string secret) => _secrets[key] = secret;

    public void Remove(string key) => _secrets.Remove(key);
}
