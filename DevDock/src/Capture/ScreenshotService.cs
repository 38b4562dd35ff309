/*
 * Runs one capture from start to finish. It waits out an optional delay, then picks pixels by mode
 * and encodes them once to PNG. It then saves, copies and opens the editor as the current settings
 * ask, and finally raises ScreenshotTaken. One PNG stream serves both the save step and the
 * clipboard step, so it is rewound between them. NotifyChanged lets other code such as the editor
 * raise ScreenshotChanged.
 */
using DevDock.Core.Storage;
using DevDock.Editing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using static DevDock.Interop.NativeMethods;

namespace DevDock.Capture;

/// <summary>Takes screenshots and does what the settings ask with them: save, copy, open the editor.</summary>
public sealed class ScreenshotService
{
    private readonly ConfigStore _config;

    public ScreenshotService(ConfigStore config, string folder)
    {
        _config = config;
        Folder = folder;
    }

    /// <summary>Where screenshots are saved.</summary>
    public string Folder { get; }

    /// <summary>Raised after a capture with the saved file's path, or null when nothing was saved.</summary>
    public event EventHandler<string?>? ScreenshotTaken;

    /// <summary>Raised when a screenshot file was written again, for example by the editor.</summary>
    public event EventHandler<string>? ScreenshotChanged;

    public async Task CaptureAsync(CaptureMode mode, int delayMs = 0)
    {
        // The delay lets the user bring the wanted window to the front before ActiveWindow reads
        // the foreground window.
        if (delayMs > 0)
        {
            await Task.Delay(delayMs);
        }
        // Read on each capture, so monitor changes are picked up.
        var screen = ScreenBitmap.VirtualScreen;
        ScreenBitmap shot;
        switch (mode)
        {
            case CaptureMode.ActiveWindow:
                shot = ScreenBitmap.Capture(ScreenBitmap.WindowBounds(GetForegroundWindow()));
                break;
            case CaptureMode.Region:
                // The screen is captured before the picker opens, so the picker window never
                // appears in the shot.
                var frozen = ScreenBitmap.Capture(screen);
                // A cancelled pick returns without saving, copying or raising any event.
                if (await RegionPicker.PickAsync(frozen, screen) is not { } region) return;
                shot = frozen.Crop(region);
                break;
            default:
                shot = ScreenBitmap.Capture(screen);
                break;
        }

        // Settings are read after the capture, so a change made during the delay still applies.
        var settings = _config.Settings;
        string? path = null;
        using (var png = await shot.EncodePngAsync())
        {
            if (settings.ScreenshotSaveToFile)
            {
                Directory.CreateDirectory(Folder);
                // Names have one-second resolution, and File.Create replaces an existing file of
                // the same name.
                path = Path.Combine(Folder, $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}.png");
                await using (var file = File.Create(path))
                    await png.AsStreamForRead().CopyToAsync(file);
                // Rewinds so the clipboard step reads the whole PNG.
                png.Seek(0);
            }
            if (settings.ScreenshotCopyToClipboard)
            {
                await TryCopyAsync(png);
            }
        }
        if (settings.OpenEditorAfterCapture)
        {
            // path is null when saving is off; the editor gets the bitmap either way.
            EditorWindow.Open(shot, path);
        }
        ScreenshotTaken?.Invoke(this, path);
    }

    public void NotifyChanged(string path) => ScreenshotChanged?.Invoke(this, path);

    /// <summary>Puts a PNG on the clipboard; false when the clipboard stays busy.</summary>
    public static async Task<bool> TryCopyAsync(IRandomAccessStream png)
    {
        var package = new DataPackage();
        package.SetBitmap(RandomAccessStreamReference.CreateFromStream(png));
        // Up to 5 tries 100 ms apart, about half a second in all, because another process may hold
        // the clipboard open.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetContent(package);
                // Flush keeps the image on the clipboard after the app exits.
                Clipboard.Flush();
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                await Task.Delay(100);
            }
        }
        return false;
    }
}
