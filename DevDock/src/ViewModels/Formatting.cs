using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace DevDock.ViewModels;

/// <summary>Helpers for bindings.</summary>
public static class Formatting
{
    /// <summary>A brush from "#RRGGBB"; grey when the text is not such a colour.</summary>
    public static SolidColorBrush Brush(string? hex) =>
        hex is { Length: 7 } && hex[0] == '#' && uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? new SolidColorBrush(ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb))
            : new SolidColorBrush(Colors.Gray);

    public static bool Not(bool value) => !value;

    /// <summary>An absolute link, or null when there is none.</summary>
    public static Uri? Link(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
}
