/*
 * Hosts the navigation view and content frame, owns the tray icon, and registers the global
 * capture hotkeys on its own window handle. Hotkey ids 1 to 3 map by position to _hotkeyModes, and
 * a comctl32 subclass procedure turns WM_HOTKEY into a capture. Closing the window only hides it.
 * Exit sets _exiting, unregisters the hotkeys, removes the subclass, disposes the tray, closes the
 * widget and ends the app.
 */
using DevDock.Capture;
using DevDock.Core.Services;
using DevDock.Pages;
using DevDock.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using static DevDock.Interop.NativeMethods;

namespace DevDock;

/// <summary>The main window: page navigation, the tray icon and the global capture hotkeys.
/// Closing it hides it; Exit in the tray menu ends the app.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps a navigation item's Tag to its page type; both NavigateTo and Nav_SelectionChanged
    /// index it by Tag, so a Tag missing here throws there.
    /// </summary>
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["Dashboard"] = typeof(DashboardPage),
        ["Accounts"] = typeof(AccountsPage),
        ["Compare"] = typeof(ComparePage),
        ["Screenshots"] = typeof(ScreenshotsPage),
    };

    private readonly nint _hwnd;
    private readonly TrayIconService _tray;
    private readonly SubclassProc _hotkeyProc;           // kept alive: Win32 holds the pointer
    /// <summary>
    /// Index i holds the mode for hotkey id i + 1, in the same order as the three settings read in
    /// RegisterHotkeys.
    /// </summary>
    private readonly CaptureMode[] _hotkeyModes = [CaptureMode.Region, CaptureMode.Screen, CaptureMode.ActiveWindow];
    /// <summary>
    /// The open widget window, or null when there is none.
    /// </summary>
    private Window? _widget;
    /// <summary>
    /// Set only by Exit, so the Closing handler lets the window really close.
    /// </summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        Title = "DevDock";
        AppWindow.SetIcon(App.IconPath);
        AppWindow.Closing += (_, e) =>
        {
            if (_exiting) return;
            // Cancelling the close keeps the window and its handle alive, and the tray icon and
            // hotkeys are bound to that handle.
            e.Cancel = true;
            AppWindow.Hide();
        };
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        _tray = new TrayIconService(_hwnd, App.IconPath, ShowMain,
        [
            new("Open", ShowMain),
            TrayMenuItem.Separator,
            new("Capture region", () => Capture(CaptureMode.Region)),
            new("Capture screen", () => Capture(CaptureMode.Screen)),
            new("Capture active window (after 3 s)", () => Capture(CaptureMode.ActiveWindow)),
            TrayMenuItem.Separator,
            new("Exit", Exit),
        ]);
        // The same delegate instance must be given to RemoveWindowSubclass in Exit.
        _hotkeyProc = HotkeyProc;
        RegisterHotkeys();
        // Selecting the first item lets Nav_SelectionChanged load its page.
        Nav.SelectedItem = Nav.MenuItems[0];
    }

    public void NavigateTo(Type pageType, object? parameter)
    {
        // Shows the window first, because it may be hidden.
        ShowMain();
        ContentFrame.Navigate(pageType, parameter);
        // Finds the item whose Tag maps to pageType, and First throws if none does. The
        // SelectionChanged this raises then skips a second navigation, because the frame is
        // already on that page.
        Nav.SelectedItem = Nav.MenuItems.OfType<NavigationViewItem>().First(i => Pages[(string)i.Tag] == pageType);
    }

    /// <summary>Shows the dashboard in a small always-on-top window.</summary>
    public void ShowWidget()
    {
        // Only one widget exists at a time; a second call just activates the existing one.
        if (_widget is null)
        {
            var frame = new Frame();
            // A new DashboardPage, but it reads the app-wide view model, so it shows the same
            // cards and agenda as the main window.
            frame.Navigate(typeof(DashboardPage));
            _widget = new Window { Content = frame, Title = "DevDock widget" };
            _widget.AppWindow.SetIcon(App.IconPath);
            if (_widget.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
            }
            _widget.AppWindow.Resize(new SizeInt32(520, 640));
            // Clearing the field on close lets the next call build a new window.
            _widget.Closed += (_, _) => _widget = null;
        }
        _widget.Activate();
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The page-type check skips navigating to the page already shown, as happens after
        // NavigateTo sets SelectedItem.
        if (args.SelectedItem is NavigationViewItem { Tag: string tag } && ContentFrame.CurrentSourcePageType != Pages[tag])
        {
            ContentFrame.Navigate(Pages[tag]);
        }
    }

    private void ShowMain()
    {
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// async void so it can serve as a menu or hotkey callback, and its exceptions never come back
    /// to the caller. Active-window captures wait 3000 ms so the user can switch to the target
    /// window first.
    /// </summary>
    private static async void Capture(CaptureMode mode) =>
        await App.Services.Screenshots.CaptureAsync(mode, mode == CaptureMode.ActiveWindow ? 3000 : 0);

    /// <summary>Registers the capture hotkeys of the settings; one that does not parse is skipped.</summary>
    private void RegisterHotkeys()
    {
        var settings = App.Services.Config.Settings;
        string[] keys = [settings.HotkeyRegion, settings.HotkeyScreen, settings.HotkeyWindow];
        for (var i = 0; i < keys.Length; i++)
        {
            // Ids stay tied to position, so 1 is region, 2 is screen and 3 is window, even when an
            // earlier setting fails to parse.
            if (HotkeyParser.TryParse(keys[i], out var modifiers, out var key))
            {
                RegisterHotKey(_hwnd, i + 1, modifiers | MOD_NOREPEAT, key);
            }
        }
        // Subclass id 3 must match the one passed to RemoveWindowSubclass in Exit.
        SetWindowSubclass(_hwnd, _hotkeyProc, 3, 0);
    }

    private nint HotkeyProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint idSubclass, nuint refData)
    {
        // wParam is the hotkey id, and ids 1 to 3 index _hotkeyModes at id − 1: id 2 gives Screen.
        if (msg == WM_HOTKEY && wParam >= 1 && wParam <= _hotkeyModes.Length)
        {
            Capture(_hotkeyModes[wParam - 1]);
            // 0 marks the hotkey as handled; every other message goes on down the subclass chain.
            return 0;
        }
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void Exit()
    {
        _exiting = true;
        // Unregisters ids 1 to 3 whether or not each one registered.
        for (var i = 1; i <= _hotkeyModes.Length; i++) UnregisterHotKey(_hwnd, i);
        RemoveWindowSubclass(_hwnd, _hotkeyProc, 3);
        _tray.Dispose();
        _widget?.Close();
        // Close now goes through, because _exiting makes the Closing handler return before
        // cancelling.
        Close();
        Application.Current.Exit();
    }
}
