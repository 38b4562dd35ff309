/*
 * Everything the settings file holds: the accounts and the application settings. Migrate brings
 * settings written by an older version up to date.
 */
namespace DevDock.Core.Models;

/// <summary>The root of the settings file.</summary>
public sealed class AppState
{
    public List<AccountConfig> Accounts { get; set; } = [];

    public AppSettings Settings { get; set; } = new();
}

/// <summary>User settings with their defaults.</summary>
public sealed class AppSettings
{
    /// <summary>The settings version this build writes.</summary>
    public const int CurrentVersion = 1;

    public const string DefaultHotkeyRegion = "Ctrl+Shift+S";
    public const string DefaultHotkeyScreen = "Ctrl+Shift+F";
    public const string DefaultHotkeyWindow = "Ctrl+Shift+W";

    /// <summary>The version that wrote the file; 0 for a file older than versioning.</summary>
    public int Version { get; set; }

    public string HotkeyRegion { get; set; } = DefaultHotkeyRegion;

    public string HotkeyScreen { get; set; } = DefaultHotkeyScreen;

    public string HotkeyWindow { get; set; } = DefaultHotkeyWindow;

    public bool ScreenshotCopyToClipboard { get; set; } = true;

    public bool ScreenshotSaveToFile { get; set; } = true;

    public bool OpenEditorAfterCapture { get; set; } = true;

    public bool CloseEditorAfterCopy { get; set; }

    public bool CloseEditorAfterSave { get; set; }

    /// <summary>The application (client) id registered for Microsoft sign-in.</summary>
    public string? MicrosoftClientId { get; set; }

    /// <summary>Fills in what an older file lacks and stamps the current version; returns whether
    /// anything changed.</summary>
    public bool Migrate()
    {
        if (Version >= CurrentVersion)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(HotkeyRegion)) HotkeyRegion = DefaultHotkeyRegion;
        if (string.IsNullOrWhiteSpace(HotkeyScreen)) HotkeyScreen = DefaultHotkeyScreen;
        if (string.IsNullOrWhiteSpace(HotkeyWindow)) HotkeyWindow = DefaultHotkeyWindow;
        Version = CurrentVersion;
        return true;
    }
}
