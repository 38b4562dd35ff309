/*
 * Signs Microsoft accounts in with MSAL in the system browser and hands out Graph access tokens.
 * One public client is built per application id; it sends its requests through the HttpClient the
 * app hands in, and its token cache is kept in the secret store, so a sign-in survives a restart.
 */
using DevDock.Core.Storage;
using Microsoft.Identity.Client;

namespace DevDock.Core.Providers;

/// <summary>Microsoft sign-in, silent and interactive tokens, and sign-out.</summary>
public sealed class MicrosoftAuthService
{
    private static readonly string[] Scopes = ["User.Read", "Mail.Read", "Calendars.Read"];

    private readonly HttpClient _http;
    private readonly ISecretStore _secrets;
    private readonly Dictionary<string, IPublicClientApplication> _apps = [];
    private readonly Lock _gate = new();

    public MicrosoftAuthService(HttpClient http, ISecretStore secrets)
    {
        _http = http;
        _secrets = secrets;
    }

    /// <summary>Signs a user in through the browser and returns the account's home id and user name.</summary>
    public async Task<(string HomeAccountId, string Username)> SignInAsync(string clientId, CancellationToken ct)
    {
        var result = await App(clientId).AcquireTokenInteractive(Scopes)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct);
        return (result.Account.HomeAccountId.Identifier, result.Account.Username);
    }

    /// <summary>An access token for Graph: from the cache or a refresh, or through the browser
    /// when <paramref name="forceInteractive"/> is set. Throws <see cref="SignInRequiredException"/>
    /// when the silent path cannot go on.</summary>
    public async Task<string> GetAccessTokenAsync(string clientId, string homeAccountId, bool forceInteractive, CancellationToken ct)
    {
        var app = App(clientId);
        var account = await app.GetAccountAsync(homeAccountId);
        if (forceInteractive)
        {
            var interactive = await app.AcquireTokenInteractive(Scopes).WithAccount(account).ExecuteAsync(ct);
            return interactive.AccessToken;
        }
        if (account is null)
        {
            throw new SignInRequiredException();
        }
        try
        {
            var silent = await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
            return silent.AccessToken;
        }
        catch (MsalUiRequiredException ex)
        {
            throw new SignInRequiredException(ex);
        }
    }

    /// <summary>Removes the account and its tokens from the cache.</summary>
    public async Task SignOutAsync(string clientId, string homeAccountId)
    {
        var app = App(clientId);
        if (await app.GetAccountAsync(homeAccountId) is { } account)
        {
            await app.RemoveAsync(account);
        }
    }

    private IPublicClientApplication App(string clientId)
    {
        using (_gate.EnterScope())
        {
            if (_apps.TryGetValue(clientId, out var existing))
            {
                return existing;
            }
            var app = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri("http://localhost")
                .WithHttpClientFactory(new SharedHttpClientFactory(_http))
                .Build();
            var key = $"msal:{clientId}";
            app.UserTokenCache.SetBeforeAccess(args =>
            {
                if (_secrets.Get(key) is { } stored)
                {
                    args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(stored), shouldClearExistingCache: true);
                }
            });
            app.UserTokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged)
                {
                    _secrets.Set(key, Convert.ToBase64String(args.TokenCache.SerializeMsalV3()));
                }
            });
            _apps[clientId] = app;
            return app;
        }
    }

    private sealed class SharedHttpClientFactory(HttpClient http) : IMsalHttpClientFactory
    {
        public HttpClient GetHttpClient() => http;
    }
}
