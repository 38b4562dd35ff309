/*
 * One configured account as stored in the settings file: its kind, how it looks on the dashboard
 * and what each provider needs to reach it. Secrets are not kept here but in the secret store.
 */
namespace DevDock.Core.Models;

/// <summary>A mail or calendar account the user added.</summary>
public sealed class AccountConfig
{
    /// <summary>Stable id; also names the account's secrets.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public AccountKind Kind { get; set; }

    public string DisplayName { get; set; } = "";

    /// <summary>Accent colour as "#RRGGBB".</summary>
    public string Color { get; set; } = "#3B82F6";

    public string ImapHost { get; set; } = "";

    public int ImapPort { get; set; } = 993;

    public bool ImapUseSsl { get; set; } = true;

    public string Username { get; set; } = "";

    /// <summary>Where the dashboard's mail links point; null for none.</summary>
    public string? WebMailUrl { get; set; }

    /// <summary>The MSAL home account id of a Microsoft account.</summary>
    public string? MsalHomeAccountId { get; set; }

    /// <summary>The published calendar address of an ICS account.</summary>
    public string IcsUrl { get; set; } = "";
}
