/*
 * Builds an AccountRefresher with IMAP, Graph and ICS providers, defaulting to an in-memory secret
 * store and an auth service on the same HttpClient and store. The Graph provider's client id
 * delegate returns clientId.
 */
using DevDock.Core.Providers;
using DevDock.Core.Services;
using DevDock.Core.Storage;
using DevDock.Stubs;

namespace DevDock.Core.Tests;

/// <summary>Builds the refresher the way the app joins its parts.</summary>
public static class Fixtures
{
    public static AccountRefresher Refresher(HttpClient http, ISecretStore? secrets = null, MicrosoftAuthService? auth = null,
        string clientId = "")
    {
        secrets ??= new MemorySecretStore();
        return new(new ImapMailProvider(secrets),
            new GraphProvider(http, auth ?? new MicrosoftAuthService(http, secrets), () => clientId),
            new IcsCalendarProvider(http));
    }
}
