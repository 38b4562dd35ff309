/*
 * Starts the app and routes crashes into crash.log. The constructor hooks the three crash sources,
 * and OnLaunched builds the AppServices graph, opens the main window and starts a first dashboard
 * refresh. Services and MainWindow are static so pages and windows can reach them through App.
 * They stay null until OnLaunched runs, so nothing may read them earlier.
 */
using DevDock.Capture;
using DevDock.Core.Providers;
using DevDock.Core.Services;
using DevDock.Core.Storage;
using DevDock.Services;
using DevDock.ViewModels;
using Microsoft.UI.Xaml;

namespace DevDock;

/// <summary>The start: builds the services once, opens the main window and logs crashes.</summary>
public partial class App : Application
{
    /// <summary>
    /// Per-user local app data: crash.log and secrets.bin live here, and ConfigStore gets the same
    /// folder.
    /// </summary>
    private static readonly string DataFolder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DevDock");

    public App()
    {
        InitializeComponent();
        // Three hooks because each source reports on its own: XAML errors on the UI thread,
        // exceptions on any other thread, and faulted tasks that nobody observed.
        UnhandledException += (_, e) => LogCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash((Exception)e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => LogCrash(e.Exception);
    }

    public static AppServices Services { get; private set; } = null!;

    public static MainWindow MainWindow { get; private set; } = null!;

    /// <summary>The app's icon file, beside the executable.</summary>
    public static string IconPath { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Services must exist before MainWindow, whose constructor reads App.Services for the
        // hotkey settings.
        Services = new AppServices(DataFolder);
        MainWindow = new MainWindow();
        MainWindow.Activate();
        // Not awaited, so the launch is not held up; a fault in this task is not seen here and can
        // only reach the UnobservedTaskException hook.
        _ = Services.Dashboard.RefreshAsync();
    }

    /// <summary>Appends the exception to crash.log in the data folder.</summary>
    public static void LogCrash(Exception ex)
    {
        try
        {
            // Only IOException is swallowed, so a disk error while logging inside a crash handler
            // is ignored.
            Directory.CreateDirectory(DataFolder);
            File.AppendAllText(Path.Combine(DataFolder, "crash.log"), $"{DateTime.Now:O} {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>The app's long-lived objects, created once at start.</summary>
public sealed class AppServices
{
    public AppServices(string dataFolder)
    {
        Config = new ConfigStore(dataFolder);
        Secrets = new ProtectedSecretStore(Path.Combine(dataFolder, "secrets.bin"));
        // One HttpClient shared by the auth service, the Graph provider and the calendar provider.
        var http = new HttpClient();
        MicrosoftAuth = new MicrosoftAuthService(http, Secrets);
        // The Graph provider reads the client id through a lambda on each use, so a settings
        // change reaches it without rebuilding anything; a null id becomes an empty string.
        var refresher = new AccountRefresher(
            new ImapMailProvider(Secrets),
            new GraphProvider(http, MicrosoftAuth, () => Config.Settings.MicrosoftClientId ?? ""),
            new IcsCalendarProvider(http));
        Dashboard = new DashboardViewModel(Config, refresher);
        Screenshots = new ScreenshotService(Config,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "DevDock"));
    }

    public ConfigStore Config { get; }
    public ISecretStore Secrets { get; }
    public MicrosoftAuthService MicrosoftAuth { get; }
    public DashboardViewModel Dashboard { get; }
    public ScreenshotService Screenshots { get; }
}
