/*
 * Shows the frozen capture, dimmed, in a borderless always-on-top window over the virtual screen,
 * and lets the user drag a rectangle over it. PickAsync returns a task that Finish or the Closed
 * handler completes. It yields the chosen area in bitmap pixels. It yields null when the user
 * cancels, drags one pixel or less in either direction, or the window closes. Only the first
 * result counts, because TrySetResult ignores later calls.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics;
using Windows.System;

namespace DevDock.Capture;

/// <summary>A borderless window over the whole virtual screen that shows a frozen capture and lets the
/// user drag the region to keep; Esc or a right click cancels.</summary>
internal static class RegionPicker
{
    public static Task<RectInt32?> PickAsync(ScreenBitmap frozen, RectInt32 screen)
    {
        // Completes once; Esc, right click, release and window close all race to set it.
        var done = new TaskCompletionSource<RectInt32?>();
        var image = new WriteableBitmap(frozen.Width, frozen.Height);
        // The capture's alpha is already opaque, so its BGRA bytes can go straight into the
        // bitmap's premultiplied buffer.
        frozen.Pixels.CopyTo(image.PixelBuffer);
        var selection = new Rectangle { Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 1, Fill = new SolidColorBrush(Colors.Transparent) };
        // A translucent black canvas over the image dims the whole capture; the selection
        // rectangle is its only child.
        var canvas = new Canvas { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(80, 0, 0, 0)), Children = { selection } };
        var grid = new Grid { Children = { new Image { Source = image, Stretch = Stretch.Fill }, canvas } };
        // A focusable host, so Esc reaches its KeyDown handler.
        var host = new UserControl { Content = grid, IsTabStop = true };
        var window = new Window { Content = host };
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
        }
        // The rectangle is in virtual-screen pixels, so the window spans every monitor, including
        // those left of or above the primary one.
        window.AppWindow.MoveAndResize(screen);

        Windows.Foundation.Point? start = null;
        void Finish(RectInt32? region)
        {
            // The window closes only for the first result, so the Closed handler cannot replace a
            // region already chosen.
            if (done.TrySetResult(region)) window.Close();
        }
        host.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) Finish(null); };
        canvas.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(canvas);
            if (point.Properties.IsRightButtonPressed) { Finish(null); return; }
            start = point.Position;
            // Capturing the pointer keeps moves and the release arriving at the canvas while the
            // button is held.
            canvas.CapturePointer(e.Pointer);
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Moves before a left press are ignored.
            if (start is not { } a) return;
            var b = e.GetCurrentPoint(canvas).Position;
            Canvas.SetLeft(selection, Math.Min(a.X, b.X));
            Canvas.SetTop(selection, Math.Min(a.Y, b.Y));
            selection.Width = Math.Abs(a.X - b.X);
            selection.Height = Math.Abs(a.Y - b.Y);
        };
        canvas.PointerReleased += (_, e) =>
        {
            if (start is not { } a) return;
            var b = e.GetCurrentPoint(canvas).Position;
            // The view stretches the capture over the window, so view units map to pixels by the size ratio.
            double sx = frozen.Width / canvas.ActualWidth, sy = frozen.Height / canvas.ActualHeight;
            // Example: a 3840-pixel-wide capture under a canvas 1920 view units wide gives sx = 2,
            // so a drag from 100 to 400 becomes x = 200 and w = 600. The width and height are then
            // clipped so the region ends at the bitmap's edge.
            int x = (int)(Math.Min(a.X, b.X) * sx), y = (int)(Math.Min(a.Y, b.Y) * sy);
            int w = Math.Min((int)(Math.Abs(a.X - b.X) * sx), frozen.Width - x), h = Math.Min((int)(Math.Abs(a.Y - b.Y) * sy), frozen.Height - y);
            // A click without a drag gives a width or height of 0 or 1 and counts as a cancel.
            Finish(w > 1 && h > 1 ? new RectInt32(x, y, w, h) : null);
        };
        // Covers the window closing by other means; it does nothing if Finish already set the
        // result.
        window.Closed += (_, _) => done.TrySetResult(null);
        window.Activate();
        // Focus is set after activation so the first Esc press is handled.
        host.Focus(FocusState.Programmatic);
        return done.Task;
    }
}
