/*
 * Pairs a screenshot's path with its thumbnail and takes the display name from the file-name part
 * of the path.
 */
using Microsoft.UI.Xaml.Media.Imaging;

namespace DevDock.Pages;

/// <summary>One saved screenshot in the list.</summary>
public sealed class ScreenshotItem(string path, BitmapImage thumbnail)
{
    public string Path { get; } = path;

    public BitmapImage Thumbnail { get; } = thumbnail;

    public string Name => System.IO.Path.GetFileName(Path);
}
