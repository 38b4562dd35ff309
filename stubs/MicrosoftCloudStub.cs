/*
 * Stand-in for the Microsoft identity platform and Microsoft Graph, which these machines cannot
 * reach. It is an HttpMessageHandler: the HttpClient built on it is the one that MSAL (through
 * MicrosoftAuthService) and GraphProvider are handed. The token endpoint redeems authorization codes
 * (bound to the PKCE challenge, see stubs/xdg-open) and refresh tokens for the data file's one user.
 * Graph's inbox, messages and calendarView calls are answered by filtering, ordering, cutting and
 * projecting the mailbox and calendar held in the data file; a request without a token it issued
 * gets Graph's JSON error with status 401.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DevDock.Stubs;

/// <summary>Answers login.microsoftonline.com and graph.microsoft.com from a data file.</summary>
public sealed class MicrosoftCloudStub : HttpMessageHandler
{
    private readonly string _dataFile;
    private readonly HashSet<string> _accessTokens = [];
    private readonly HashSet<string> _refreshTokens = [];

    public MicrosoftCloudStub(string dataFile)
    {
        _dataFile = dataFile;
    }

    /// <summary>Forgets every access token issued so far, as a revoked session does.</summary>
    public void RevokeAccessTokens()
    {
        lock (_accessTokens) _accessTokens.Clear();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        if (uri.Host == "login.microsoftonline.com" && uri.AbsolutePath.EndsWith("/oauth2/v2.0/token"))
        {
            var form = Query(await request.Content!.ReadAsStringAsync(ct));
            return Token(form);
        }
        if (uri.Host != "graph.microsoft.com")
        {
            // Any login.microsoftonline.com path other than the token endpoint, such as the
            // authority's OpenID metadata, gets this 404 here, whereas the real host answers those
            // requests.
            return Json(HttpStatusCode.NotFound, new JsonObject { ["error"] = "not_found" });
        }
        bool known;
        // An issued token stays valid until RevokeAccessTokens; expires_in is reported but never
        // enforced, unlike real access tokens, which expire.
        lock (_accessTokens) known = request.Headers.Authorization?.Parameter is { } t && _accessTokens.Contains(t);
        if (!known)
        {
            return GraphError(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken", "Access token is missing or invalid.");
        }
        var data = JsonNode.Parse(await File.ReadAllTextAsync(_dataFile, ct))!;
        var query = Query(uri.Query.TrimStart('?'));
        switch (uri.AbsolutePath)
        {
            case "/v1.0/me/mailFolders/inbox":
                var unread = data["messages"]!.AsArray().Count(m => m!["isRead"]!.GetValue<bool>() == false);
                return Json(HttpStatusCode.OK, new JsonObject { ["unreadItemCount"] = unread });
            case "/v1.0/me/mailFolders/inbox/messages":
                return List(data["messages"]!.AsArray(), query, _ => true);
            case "/v1.0/me/calendarView":
                var from = DateTimeOffset.Parse(query["startDateTime"], CultureInfo.InvariantCulture);
                var to = DateTimeOffset.Parse(query["endDateTime"], CultureInfo.InvariantCulture);
                return List(data["events"]!.AsArray(), query,
                    e => Utc(e["start"]!["dateTime"]!) < to && Utc(e["end"]!["dateTime"]!) > from);
            default:
                return GraphError(HttpStatusCode.BadRequest, "BadRequest", "Unsupported request: " + uri.AbsolutePath);
        }
    }

    private HttpResponseMessage Token(Dictionary<string, string> form)
    {
        var valid = form.GetValueOrDefault("grant_type") switch
        {
            "authorization_code" => form.TryGetValue("code_verifier", out var verifier) &&
                Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) == form.GetValueOrDefault("code"),
            "refresh_token" => _refreshTokens.Remove(form.GetValueOrDefault("refresh_token") ?? ""),
            _ => false,
        };
        // Only the grant and the presence of client_id are checked; the redirect URI is ignored,
        // whereas the real endpoint rejects one that does not match the registration.
        if (!valid || !form.TryGetValue("client_id", out var clientId))
        {
            return Json(HttpStatusCode.BadRequest, new JsonObject
            {
                ["error"] = "invalid_grant",
                ["error_description"] = "The grant is not valid.",
            });
        }
        var user = JsonNode.Parse(File.ReadAllText(_dataFile))!["user"]!;
        string oid = (string)user["oid"]!, tid = (string)user["tid"]!;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The id token is unsigned (alg none, empty signature part), unlike those of the identity
        // platform, which are signed.
        var idToken = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." +
            Base64Url(Encoding.UTF8.GetBytes(new JsonObject
            {
                ["aud"] = clientId, ["iss"] = $"https://login.microsoftonline.com/{tid}/v2.0", ["iat"] = now,
                ["nbf"] = now, ["exp"] = now + 3600, ["name"] = (string)user["name"]!, ["oid"] = oid,
                ["preferred_username"] = (string)user["username"]!, ["sub"] = oid, ["tid"] = tid, ["ver"] = "2.0",
            }.ToJsonString())) + ".";
        var access = Guid.NewGuid().ToString("N");
        var refresh = Guid.NewGuid().ToString("N");
        lock (_accessTokens) _accessTokens.Add(access);
        _refreshTokens.Add(refresh);
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = form.GetValueOrDefault("scope"),
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = access,
            ["refresh_token"] = refresh,
            ["id_token"] = idToken,
            ["client_info"] = Base64Url(Encoding.UTF8.GetBytes($"{{\"uid\":\"{oid}\",\"utid\":\"{tid}\"}}")),
        });
    }

    /// <summary>Applies $filter, $orderby, $top and $select to a collection, after <paramref name="keep"/>.</summary>
    private static HttpResponseMessage List(JsonArray items, Dictionary<string, string> query, Func<JsonNode, bool> keep)
    {
        IEnumerable<JsonNode> rows = items.Select(i => i!).Where(keep);
        if (query.TryGetValue("$filter", out var filter))
        {
            // Only clauses of the form "path op literal" joined by " and " are understood; or,
            // not, functions and parentheses, which Graph accepts, are not.
            foreach (var clause in filter.Split(" and "))
            {
                var parts = clause.Split(' ', 3);
                rows = rows.Where(r => Matches(Compare(At(r, parts[0]), parts[2]), parts[1])).ToList();
            }
        }
        if (query.TryGetValue("$orderby", out var orderBy))
        {
            var parts = orderBy.Split(' ');
            var byValue = Comparer<string?>.Create((a, b) => Compare(a, b));
            rows = parts.Length > 1 && parts[1] == "desc"
                ? rows.OrderByDescending(r => At(r, parts[0])?.ToString(), byValue)
                : rows.OrderBy(r => At(r, parts[0])?.ToString(), byValue);
        }
        if (query.TryGetValue("$top", out var top))
        {
            rows = rows.Take(int.Parse(top, CultureInfo.InvariantCulture));
        }
        var select = query.GetValueOrDefault("$select")?.Split(',');
        var value = new JsonArray();
        foreach (var row in rows)
        {
            var copy = row.DeepClone().AsObject();
            foreach (var name in copy.Select(p => p.Key).Where(k => select is not null && !select.Contains(k)).ToList())
            {
                copy.Remove(name);
            }
            value.Add(copy);
        }
        return Json(HttpStatusCode.OK, new JsonObject { ["value"] = value });
    }

    private static JsonNode? At(JsonNode node, string path) =>
        path.Split('/').Aggregate((JsonNode?)node, (n, name) => n?[name]);

    private static int Compare(JsonNode? value, string literal) =>
        Compare(value?.ToString(), literal.Trim('\''));

    /// <summary>Dates compare as instants, everything else as ordinal text ("true", "false", strings).</summary>
    private static int Compare(string? a, string? b) =>
        DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var x) &&
        DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var y)
            ? x.CompareTo(y)
            : string.CompareOrdinal(a?.ToLowerInvariant(), b?.ToLowerInvariant());

    private static bool Matches(int comparison, string op) => op switch
    {
        "eq" => comparison == 0,
        "ne" => comparison != 0,
        "gt" => comparison > 0,
        "ge" => comparison >= 0,
        "lt" => comparison < 0,
        "le" => comparison <= 0,
        _ => throw new NotSupportedException("Filter operator " + op),
    };

    private static DateTimeOffset Utc(JsonNode value) =>
        DateTimeOffset.Parse((string)value!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static Dictionary<string, string> Query(string text) =>
        text.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')),
                p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static HttpResponseMessage GraphError(HttpStatusCode status, string code, string message) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
}
