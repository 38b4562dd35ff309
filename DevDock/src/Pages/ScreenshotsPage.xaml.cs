/*
 * Shows recent PNG screenshots from the capture service's folder as thumbnail cards, with capture
 * buttons, after-capture option toggles and per-card actions. On navigation the page fills the
 * toggles from the saved settings, subscribes to the service's events and then loads the newest
 * files. Leaving the page unsubscribes. Service events insert or replace cards, and each card's
 * buttons reach their item through their Tag. Each change to a toggle is written back to the
 * settings and saved at once.
 */
using DevDock.Capture;
using DevDock.Editing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.ObjectModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.System;

namespace DevDock.Pages;

public sealed partial class ScreenshotsPage : Page
{
    /// <summary>
    /// Bound to the grid, with the newest card kept at index 0.
    /// </summary>
    private readonly ObservableCollection<ScreenshotItem> _items = new();
    /// <summary>
    /// Caps only the initial load; cards inserted later by events are not trimmed.
    /// </summary>
    private const int MaxItems = 60;

    public ScreenshotsPage()
    {
        InitializeComponent();
        ShotsGrid.ItemsSource = _items;
    }

    private ScreenshotService Screenshots => App.Services.Screenshots;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var settings = App.Services.Config.Settings;
        HotkeyHint.Text = $"Global hotkeys: {settings.HotkeyRegion} region · {settings.HotkeyScreen} screen · " +
                          $"{settings.HotkeyWindow} active window. Saved to {Screenshots.Folder}";

        AfterCopy.IsChecked = settings.ScreenshotCopyToClipboard;
        AfterSave.IsChecked = settings.ScreenshotSaveToFile;
        AfterEditor.IsChecked = settings.OpenEditorAfterCapture;
        UpdateAfterWarning();

        Screenshots.ScreenshotTaken += OnScreenshotTaken;
        Screenshots.ScreenshotChanged += OnScreenshotChanged;
        await LoadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Unsubscribes so the service no longer calls into this page after it is left.
        Screenshots.ScreenshotTaken -= OnScreenshotTaken;
        Screenshots.ScreenshotChanged -= OnScreenshotChanged;
    }

    private async void OnScreenshotChanged(object? sender, string path)
    {
        var item = await CreateItemAsync(path);
        // Paths are compared without case, as Windows paths are. A match is replaced so that an
        // edited file shows a fresh thumbnail.
        var index = _items.ToList().FindIndex(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _items[index] = item;
        }
        else if (string.Equals(Path.GetDirectoryName(path), Screenshots.Folder, StringComparison.OrdinalIgnoreCase))
        {
            // An unknown path gets a card only when the file sits directly in the screenshots
            // folder; files saved elsewhere are ignored.
            _items.Insert(0, item);
        }
    }

    private async void OnScreenshotTaken(object? sender, string? path)
    {
        // A null path adds no card.
        if (path is not null)
            _items.Insert(0, await CreateItemAsync(path));
    }

    private async Task LoadAsync()
    {
        _items.Clear();

        if (!Directory.Exists(Screenshots.Folder))
            return;

        var dir = new DirectoryInfo(Screenshots.Folder);
        // If the folder holds 75 PNGs, only the 60 most recently created become cards.
        var files = dir.GetFiles("*.png")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Take(MaxItems);

        foreach (var file in files)
        {
            _items.Add(await CreateItemAsync(file.FullName));
        }
    }

    private static async Task<ScreenshotItem> CreateItemAsync(string path)
    {
        var bitmap = new BitmapImage();
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            // Requests a thumbnail sized around 240 pixels instead of decoding the full image.
            using (var thumb = await file.GetThumbnailAsync(ThumbnailMode.PicturesView, 240))
            {
                await bitmap.SetSourceAsync(thumb);
            }
        }
        catch
        {
            // Thumbnail unavailable; show the bare card.
        }

        // If the thumbnail fails, the bitmap stays empty and the card still holds the path.
        return new ScreenshotItem(path, bitmap);
    }

    private void AfterAction_Click(object sender, RoutedEventArgs e)
    {
        var settings = App.Services.Config.Settings;
        // IsChecked is nullable, so a null value is stored as false.
        settings.ScreenshotCopyToClipboard = AfterCopy.IsChecked == true;
        settings.ScreenshotSaveToFile = AfterSave.IsChecked == true;
        settings.OpenEditorAfterCapture = AfterEditor.IsChecked == true;
        App.Services.Config.Save();
        UpdateAfterWarning();
    }

    /// <summary>
    /// The warning shows only when all three after-capture actions are off.
    /// </summary>
    private void UpdateAfterWarning() =>
        AfterWarning.Visibility = AfterCopy.IsChecked != true && AfterSave.IsChecked != true &&
                                  AfterEditor.IsChecked != true
            ? Visibility.Visible
            : Visibility.Collapsed;

    private async void Region_Click(object sender, RoutedEventArgs e) =>
        await Screenshots.CaptureAsync(CaptureMode.Region);

    private async void Screen_Click(object sender, RoutedEventArgs e) =>
        await Screenshots.CaptureAsync(CaptureMode.Screen);

    private async void Window_Click(object sender, RoutedEventArgs e) =>
        await Screenshots.CaptureAsync(CaptureMode.ActiveWindow, 3000);

    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so the launcher is given a path that exists.
        Directory.CreateDirectory(Screenshots.Folder);
        await Launcher.LaunchFolderPathAsync(Screenshots.Folder);
    }

    private async void Shot_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Skips cards whose file was removed outside the app after the list was built.
        if (e.ClickedItem is ScreenshotItem item && File.Exists(item.Path))
            await EditorWindow.OpenFileAsync(item.Path);
    }

    private async void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the card's item.
        if ((sender as FrameworkElement)?.Tag is ScreenshotItem item && File.Exists(item.Path))
        {
            var file = await StorageFile.GetFileFromPathAsync(item.Path);
            await Launcher.LaunchFileAsync(file);
        }
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ScreenshotItem item || !File.Exists(item.Path))
            return;

        var file = await StorageFile.GetFileFromPathAsync(item.Path);
        var package = new DataPackage();
        package.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
        Clipboard.SetContent(package);
        // Flush keeps the image on the clipboard after the app exits.
        Clipboard.Flush();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ScreenshotItem item)
            return;

        try
        {
            var file = await StorageFile.GetFileFromPathAsync(item.Path);
            // The default option sends the file to the Recycle Bin instead of deleting it
            // permanently.
            await file.DeleteAsync(StorageDeleteOption.Default);
        }
        catch (FileNotFoundException)
        {
            // Already gone; just remove the card.
        }

        // The card is removed even when the file was already gone. Any other exception skips this
        // line, so the card stays.
        _items.Remove(item);
    }
}
