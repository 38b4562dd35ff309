/*
 * Gets, sets and removes secrets by key; Get may return null.
 */
namespace DevDock.Core.Storage;

public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string secret);
    void Remove(string key);
}
