/*
 * Grabs screen pixels with GDI into a byte array, then crops them or encodes them as PNG. Capture
 * copies from the screen DC into a memory bitmap and reads it back as a top-down 32-bit DIB. It
 * then forces the alpha byte to opaque so later steps can treat the pixels as plain BGRA.
 * VirtualScreen and WindowBounds give areas in screen coordinates to pass to Capture.
 * VirtualScreen's origin can be negative when a monitor lies left of or above the primary.
 */
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using static DevDock.Interop.NativeMethods;

namespace DevDock.Capture;

/// <summary>What a capture takes.</summary>
public enum CaptureMode { Region, Screen, ActiveWindow }

/// <summary>Captured pixels, top-down BGRA with opaque alpha.</summary>
public sealed record ScreenBitmap(byte[] Pixels, int Width, int Height)
{
    /// <summary>The whole virtual screen (every monitor).</summary>
    public static RectInt32 VirtualScreen => new(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    /// <summary>Copies the given screen area with GDI.</summary>
    public static ScreenBitmap Capture(RectInt32 area)
    {
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, area.Width, area.Height);
        var previous = SelectObject(memory, bitmap);
        try
        {
            // CAPTUREBLT makes the copy include layered windows as well.
            BitBlt(memory, 0, 0, area.Width, area.Height, screen, area.X, area.Y, SRCCOPY | CAPTUREBLT);
            // The bitmap is deselected before GetDIBits, which expects it not to be selected into
            // a DC.
            SelectObject(memory, previous);
            // A negative biHeight asks for top-down rows, so row 0 is the top of the area, as Crop
            // and the encoder expect.
            var header = new BITMAPINFOHEADER
            {
                biSize = System.Runtime.InteropServices.Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = area.Width,
                biHeight = -area.Height,
                biPlanes = 1,
                biBitCount = 32,
            };
            // Four bytes per pixel: 1920 × 1080 gives 8,294,400 bytes.
            var pixels = new byte[area.Width * area.Height * 4];
            GetDIBits(memory, bitmap, 0, (uint)area.Height, pixels, ref header, 0);
            // The screen has no alpha channel, so every fourth byte (indexes 3, 7, 11, …) is set
            // to 255.
            for (var i = 3; i < pixels.Length; i += 4)
            {
                pixels[i] = 255;
            }
            return new ScreenBitmap(pixels, area.Width, area.Height);
        }
        finally
        {
            // Frees the bitmap, the memory DC and the screen DC even when a call above throws.
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>The window's visible bounds on screen, without its invisible resize border.</summary>
    public static RectInt32 WindowBounds(nint hwnd)
    {
        // DWM's extended frame bounds are the frame as drawn, so the shot matches what the user
        // sees of the window.
        DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var r, System.Runtime.InteropServices.Marshal.SizeOf<RECT>());
        // RECT holds edges, while RectInt32 wants a size: Left 100 and Right 900 give width 800.
        return new RectInt32(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>The part of this bitmap inside <paramref name="area"/>.</summary>
    public ScreenBitmap Crop(RectInt32 area)
    {
        var pixels = new byte[area.Width * area.Height * 4];
        for (var row = 0; row < area.Height; row++)
        {
            // Each source row starts at byte ((Y + row) × Width + X) × 4; with X = 10, Y = 5 and
            // Width = 1920, row 0 starts at (5 × 1920 + 10) × 4 = 38,440.
            Array.Copy(Pixels, ((area.Y + row) * Width + area.X) * 4, pixels, row * area.Width * 4, area.Width * 4);
        }
        return new ScreenBitmap(pixels, area.Width, area.Height);
    }

    /// <summary>The bitmap as a PNG stream, positioned at its start.</summary>
    public async Task<InMemoryRandomAccessStream> EncodePngAsync()
    {
        var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // Alpha is ignored because it is always opaque here; 96 DPI is the neutral density.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)Width, (uint)Height, 96, 96, Pixels);
        await encoder.FlushAsync();
        // Rewinds so the first reader starts at byte 0.
        stream.Seek(0);
        return stream;
    }
}
