/*
 * Shows a screenshot, either from captured pixels or from an image file, on a Win2D canvas and
 * lets the user mark it up before copying or saving the flattened result. Pointer input is mapped
 * from screen to image coordinates through a scale and offset recomputed on every draw. A drag
 * builds a draft annotation that is drawn live; on release it is added to the AnnotationDocument
 * or, for the crop tool, becomes its crop. The document's Changed event drives the undo and redo
 * buttons, the dirty marker in the title and redraws. Copy and both save paths all go through
 * RenderAsync, and closing a dirty document is intercepted to offer saving.
 */
using DevDock.Capture;
using DevDock.Core.Editing;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Text;
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DevDock.Editing;

public sealed partial class EditorWindow : Window
{
    /// <summary>
    /// ARGB values with full alpha, used both to build the color buttons and as annotation colors;
    /// the first entry is the starting color.
    /// </summary>
    private static readonly uint[] Palette =
    [
        0xFFE53935, 0xFFFB8C00, 0xFFFDD835, 0xFF43A047,
        0xFF1E88E5, 0xFF8E24AA, 0xFF212121, 0xFFFFFFFF
    ];
    /// <summary>
    /// Each of these size tables has three entries, indexed by the size picker's selection (0 to 2)
    /// once it has been clamped.
    /// </summary>
    private static readonly float[] Thickness = [3f, 5f, 9f];
    private static readonly float[] FontSizes = [20f, 28f, 40f];
    private static readonly float[] StepRadius = [12f, 16f, 22f];
    private static readonly int[] PixelBlock = [8, 12, 18];

    /// <summary>
    /// Raw captured pixels when opened from a capture; null when opened from a file, in which case
    /// _path is used to load the image.
    /// </summary>
    private readonly ScreenBitmap? _shot;
    private readonly AnnotationDocument _document;
    private string? _path;
    private CanvasBitmap? _image;
    private EditorTool _tool = EditorTool.Arrow;
    private uint _color = Palette[0];
    /// <summary>
    /// In-progress annotation shown while dragging; it is not part of the document until the
    /// pointer is released.
    /// </summary>
    private Annotation? _draft;
    /// <summary>
    /// Crop rectangle being dragged; while set, it is drawn in place of the document's committed
    /// crop.
    /// </summary>
    private RectF? _cropDraft;
    private Vector2 _dragStart;
    /// <summary>
    /// Points gathered for the current pen stroke; null when the tool is not Pen.
    /// </summary>
    private List<Vector2>? _penPoints;
    private bool _dragging;
    /// <summary>
    /// Image-space position of the open text box; non-null means text is being typed and has not
    /// been committed yet.
    /// </summary>
    private Vector2? _textAnchor;
    /// <summary>
    /// Image-to-screen scale and offset, both set by UpdateViewTransform on each draw and used by
    /// ToImage and ToScreen.
    /// </summary>
    private float _scale = 1f;
    private Vector2 _offset;
    /// <summary>
    /// Set just before a programmatic Close so that OnClosing skips the unsaved-changes prompt.
    /// </summary>
    private bool _closeConfirmed;

    /// <summary>
    /// The document is sized from the image before any pixels are loaded. Tool and color setup runs
    /// after InitializeComponent because it touches the named XAML elements.
    /// </summary>
    private EditorWindow(string? path, ScreenBitmap? shot, int width, int height)
    {
        _path = path;
        _shot = shot;
        _document = new AnnotationDocument(width, height);
        _document.Changed += (_, _) => OnDocumentChanged();

        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.SetIcon("Assets/AppIcon.ico");
        AppWindow.Closing += OnClosing;
        BuildColorButtons();
        SelectTool(EditorTool.Arrow);
        UpdateTitle();
        SizeToImage(width, height);
    }

    /// <summary>
    /// The captured bitmap supplies its own size, so the document and window can be sized at once.
    /// </summary>
    public static void Open(ScreenBitmap shot, string? path) => new EditorWindow(path, shot, shot.Width, shot.Height).Activate();

    /// <summary>
    /// Only the image's dimensions are read here; the pixels themselves are loaded later by
    /// LoadImageAsync when the canvas creates its resources.
    /// </summary>
    public static async Task OpenFileAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        var properties = await file.Properties.GetImagePropertiesAsync();
        new EditorWindow(path, null, (int)properties.Width, (int)properties.Height).Activate();
    }

    /// <summary>
    /// Tracking the load lets Win2D hold off drawing until the bitmap exists.
    /// </summary>
    private void Surface_CreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args) =>
        args.TrackAsyncAction(LoadImageAsync(sender).AsAsyncAction());

    /// <summary>
    /// Both branches use 96 DPI, so one image pixel equals one canvas unit and the view transform
    /// alone controls the on-screen size. Captured pixels are treated as BGRA.
    /// </summary>
    private async Task LoadImageAsync(CanvasControl sender) =>
        _image = _shot is not null
            ? CanvasBitmap.CreateFromBytes(sender, _shot.Pixels, _shot.Width, _shot.Height,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96f)
            : await CanvasBitmap.LoadAsync(sender, _path!, 96f);

    private void Surface_SizeChanged(object sender, SizeChangedEventArgs e) => Surface.Invalidate();

    /// <summary>
    /// The transform is recomputed on every draw so that resizing the window (which invalidates the
    /// surface) refits the image. A pixelate draft is drawn with the image because it needs to
    /// sample the pixels beneath it.
    /// </summary>
    private void Surface_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (_image is null) return;
        UpdateViewTransform();
        var ds = args.DrawingSession;
        ds.Transform = Matrix3x2.CreateScale(_scale) * Matrix3x2.CreateTranslation(_offset);
        AnnotationRenderer.Draw(ds, _image, _document.State.Items);
        if (_draft is PixelateAnnotation pixelate)
            AnnotationRenderer.DrawPixelate(ds, _image, pixelate);
        else if (_draft is not null)
            AnnotationRenderer.DrawItem(ds, _draft);
        DrawCropOverlay(ds, _cropDraft ?? _document.State.Crop);
    }

    /// <summary>
    /// Shades the area outside the crop with four bands: full-width strips above and below, plus
    /// left and right strips spanning the crop's height. The dashed border width is divided by
    /// _scale so it stays 1.5 units on screen after the view transform.
    /// </summary>
    private void DrawCropOverlay(CanvasDrawingSession ds, RectF? crop)
    {
        if (crop is not { } c) return;
        var shade = Color.FromArgb(150, 0, 0, 0);
        float w = _document.Width, h = _document.Height;
        ds.FillRectangle(0, 0, w, c.Y, shade);
        ds.FillRectangle(0, c.Bottom, w, h - c.Bottom, shade);
        ds.FillRectangle(0, c.Y, c.X, c.Height, shade);
        ds.FillRectangle(c.Right, c.Y, w - c.Right, c.Height, shade);
        ds.DrawRectangle(AnnotationRenderer.ToRect(c), Colors.White, 1.5f / _scale, new CanvasStrokeStyle { DashStyle = CanvasDashStyle.Dash });
    }

    /// <summary>
    /// Fits the image inside the surface with a 16-unit margin per side, never enlarges it past one
    /// physical pixel per image pixel, and centers it. For example, a 1000x800 surface at
    /// rasterization scale 1.5 with a 1920x1080 image gives fit = min(968/1920, 768/1080) ≈ 0.504,
    /// below the 1/1.5 ≈ 0.667 cap, so the scale is about 0.504 and the offset is about (16,
    /// 127.75).
    /// </summary>
    private void UpdateViewTransform()
    {
        var area = Surface.ActualSize;
        float scale = (float)(Surface.XamlRoot?.RasterizationScale ?? 1);
        float fit = MathF.Min((area.X - 32) / _document.Width, (area.Y - 32) / _document.Height);
        _scale = MathF.Max(0.05f, MathF.Min(fit, 1 / scale));
        _offset = new Vector2((area.X - _document.Width * _scale) / 2, (area.Y - _document.Height * _scale) / 2);
    }

    /// <summary>
    /// Inverse of the draw transform: removes the offset, then divides by the scale.
    /// </summary>
    private Vector2 ToImage(Windows.Foundation.Point screen) => new(((float)screen.X - _offset.X) / _scale, ((float)screen.Y - _offset.Y) / _scale);

    private Windows.Foundation.Point ToScreen(Vector2 image) => new(image.X * _scale + _offset.X, image.Y * _scale + _offset.Y);

    /// <summary>
    /// Any pending text is committed first, so clicking elsewhere finishes the text being typed
    /// before a new action starts. A right click discards the current draft instead.
    /// </summary>
    private void Surface_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_image is null) return;
        CommitText();
        var point = e.GetCurrentPoint(Surface);
        if (point.Properties.IsRightButtonPressed) { CancelDraft(); return; }
        var p = ToImage(point.Position);
        // An unselected picker reports -1, and any value outside 0 to 2 falls back to the middle
        // size.
        int size = SizeBox.SelectedIndex is >= 0 and <= 2 ? SizeBox.SelectedIndex : 1;

        // Text and Step act on a single click and never start a drag; every other tool captures
        // the pointer and starts a draft at the press point.
        switch (_tool)
        {
            case EditorTool.Text:
                BeginText(p, size);
                return;
            case EditorTool.Step:
                // The step number comes from the document, so numbering continues from the steps
                // already placed.
                _document.Add(new StepAnnotation(p, _document.NextStepNumber, _color, StepRadius[size]));
                return;
        }
        _dragStart = p;
        _dragging = true;
        _penPoints = _tool == EditorTool.Pen ? [p] : null;
        Surface.CapturePointer(e.Pointer);
        UpdateDraft(p);
    }

    private void Surface_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        UpdateDraft(ToImage(e.GetCurrentPoint(Surface).Position));
    }

    /// <summary>
    /// The draft and crop are copied into locals before CancelDraft clears them. _dragging is
    /// cleared before capture is released, so if releasing raises PointerCaptureLost, that handler
    /// does not cancel the draft as well.
    /// </summary>
    private void Surface_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        UpdateDraft(ToImage(e.GetCurrentPoint(Surface).Position));
        var annotation = _draft;
        var crop = _cropDraft;
        _dragging = false;
        Surface.ReleasePointerCapture(e.Pointer);
        if (_tool == EditorTool.Crop)
        {
            // A crop replaces the document's crop instead of being added as an item.
            if (crop is { } c) _document.SetCrop(c);
        }
        else if (annotation is not null && IsMeaningful(annotation)) _document.Add(annotation);
        CancelDraft();
    }

    /// <summary>
    /// Losing capture mid-drag, for example to another window, throws the draft away rather than
    /// committing it.
    /// </summary>
    private void Surface_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_dragging) { _dragging = false; CancelDraft(); }
    }

    /// <summary>
    /// Rebuilds the draft from the fixed drag start to the current point, so each tool's shape
    /// follows the pointer. RectF.FromPoints lets a drag run in any direction.
    /// </summary>
    private void UpdateDraft(Vector2 p)
    {
        int size = SizeBox.SelectedIndex is >= 0 and <= 2 ? SizeBox.SelectedIndex : 1;
        var rect = RectF.FromPoints(_dragStart, p);
        switch (_tool)
        {
            case EditorTool.Arrow: _draft = new ArrowAnnotation(_dragStart, p, _color, Thickness[size]); break;
            case EditorTool.Rectangle: _draft = new RectangleAnnotation(rect, _color, Thickness[size]); break;
            case EditorTool.Highlight: _draft = new HighlightAnnotation(rect, _color); break;
            case EditorTool.Pixelate: _draft = new PixelateAnnotation(rect, PixelBlock[size]); break;
            case EditorTool.Pen:
                // A pen point is kept only once the pointer has moved at least 1.5 screen units
                // from the last kept point, which is 1.5/_scale image units. The list is then
                // copied into a new array so the draft does not share the live list.
                if (_penPoints is { } points && Vector2.Distance(points[^1], p) >= 1.5f / _scale) points.Add(p);
                _draft = new PenAnnotation([.. _penPoints ?? []], _color, Thickness[size]);
                break;
            case EditorTool.Crop: _cropDraft = rect; break;
        }
        Surface.Invalidate();
    }

    /// <summary>
    /// Drops accidental clicks without a drag: arrows shorter than 4 image units, boxes under 3
    /// units on either side, and pen strokes with a single point. Any other type is accepted.
    /// </summary>
    private static bool IsMeaningful(Annotation annotation) => annotation switch
    {
        ArrowAnnotation a => Vector2.Distance(a.From, a.To) >= 4,
        RectangleAnnotation r => r.Bounds.Width >= 3 && r.Bounds.Height >= 3,
        HighlightAnnotation h => h.Bounds.Width >= 3 && h.Bounds.Height >= 3,
        PixelateAnnotation p => p.Bounds.Width >= 3 && p.Bounds.Height >= 3,
        PenAnnotation pen => pen.Points.Length > 1,
        _ => true
    };

    private void CancelDraft()
    {
        _draft = null;
        _cropDraft = null;
        _penPoints = null;
        Surface.Invalidate();
    }

    /// <summary>
    /// Places the TextBox over the anchor in screen coordinates. The font size is multiplied by the
    /// view scale so the preview roughly matches the final rendering, but it is never smaller than
    /// 10.
    /// </summary>
    private void BeginText(Vector2 imagePoint, int size)
    {
        _textAnchor = imagePoint;
        var screen = ToScreen(imagePoint);
        TextInput.Text = "";
        TextInput.FontSize = Math.Max(10, FontSizes[size] * _scale);
        TextInput.Foreground = new SolidColorBrush(AnnotationRenderer.ToColor(_color));
        Canvas.SetLeft(TextInput, screen.X - 3);
        Canvas.SetTop(TextInput, screen.Y - 4);
        TextInput.Visibility = Visibility.Visible;
        TextInput.Focus(FocusState.Programmatic);
    }

    private void TextInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter commits the text. Escape drops the anchor and hides the box without adding
        // anything.
        if (e.Key == VirtualKey.Enter) { CommitText(); e.Handled = true; }
        else if (e.Key == VirtualKey.Escape) { _textAnchor = null; TextInput.Visibility = Visibility.Collapsed; e.Handled = true; }
    }

    private void TextInput_LostFocus(object sender, RoutedEventArgs e) => CommitText();

    /// <summary>
    /// The anchor is cleared before the box is hidden, so a LostFocus caused by hiding it comes
    /// back here and returns at once. Whitespace-only text adds nothing, and the size used is
    /// whatever is selected at commit time.
    /// </summary>
    private void CommitText()
    {
        if (_textAnchor is not { } anchor) return;
        _textAnchor = null;
        string text = TextInput.Text.Trim();
        TextInput.Visibility = Visibility.Collapsed;
        if (text.Length == 0) return;
        int size = SizeBox.SelectedIndex is >= 0 and <= 2 ? SizeBox.SelectedIndex : 1;
        _document.Add(new TextAnnotation(anchor, text, _color, FontSizes[size]));
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be the name of an EditorTool member.
        if (sender is FrameworkElement { Tag: string tag }) SelectTool(Enum.Parse<EditorTool>(tag));
    }

    /// <summary>
    /// Commits pending text before switching, so a typed label is not lost. The toggle buttons are
    /// checked by comparing their Tag with the tool's name.
    /// </summary>
    private void SelectTool(EditorTool tool)
    {
        CommitText();
        _tool = tool;
        foreach (var button in ToolButtons.Children.OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>())
            button.IsChecked = (string)button.Tag == tool.ToString();
        SurfaceHost.SetCursor(tool == EditorTool.Text ? InputSystemCursorShape.IBeam : InputSystemCursorShape.Cross);
    }

    /// <summary>
    /// Each button's Tag holds the boxed ARGB value, which UpdateColorSelection compares with
    /// _color to outline the current choice with the accent brush.
    /// </summary>
    private void BuildColorButtons()
    {
        foreach (uint argb in Palette)
        {
            var button = new Button { Tag = argb, Width = 28, Height = 28, Padding = new Thickness(0), CornerRadius = new CornerRadius(14) };
            button.Content = new Ellipse { Width = 18, Height = 18, Fill = new SolidColorBrush(AnnotationRenderer.ToColor(argb)), Stroke = new SolidColorBrush(Colors.Gray), StrokeThickness = 0.5 };
            button.Click += (_, _) => { _color = argb; UpdateColorSelection(); };
            ColorButtons.Children.Add(button);
        }
        UpdateColorSelection();
    }

    private void UpdateColorSelection()
    {
        foreach (var button in ColorButtons.Children.OfType<Button>())
        {
            bool selected = (uint)button.Tag == _color;
            button.BorderThickness = new Thickness(selected ? 2 : 0);
            button.BorderBrush = selected ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] : null;
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => _document.Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => _document.Redo();

    private void Clear_Click(object sender, RoutedEventArgs e) => _document.Clear();

    private void Undo_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { _document.Undo(); args.Handled = true; }

    private void Redo_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { _document.Redo(); args.Handled = true; }

    /// <summary>
    /// Handled is set before the await so it takes effect while the accelerator event is still
    /// being processed.
    /// </summary>
    private async void Copy_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; await CopyAndMaybeCloseAsync(); }

    private async void Save_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; CloseAfterSave(await SaveAsync()); }

    private async void Copy_Click(object sender, RoutedEventArgs e) => await CopyAndMaybeCloseAsync();

    private async void Save_Click(object sender, RoutedEventArgs e) => CloseAfterSave(await SaveAsync());

    private async void SaveAs_Click(object sender, RoutedEventArgs e) => CloseAfterSave(await SaveAsAsync());

    /// <summary>
    /// The copied document can still be dirty, so _closeConfirmed is set first to stop OnClosing
    /// from asking to save.
    /// </summary>
    private async Task CopyAndMaybeCloseAsync()
    {
        if (!await CopyAsync()) return;
        if (App.Services.Config.Settings.CloseEditorAfterCopy)
        {
            _closeConfirmed = true;
            Close();
        }
    }

    /// <summary>
    /// A cancelled or failed save keeps the window open whatever the setting says.
    /// </summary>
    private void CloseAfterSave(bool saved)
    {
        if (!saved || !App.Services.Config.Settings.CloseEditorAfterSave) return;
        _closeConfirmed = true;
        Close();
    }

    private void OnDocumentChanged()
    {
        UndoButton.IsEnabled = _document.CanUndo;
        RedoButton.IsEnabled = _document.CanRedo;
        UpdateTitle();
        Surface.Invalidate();
    }

    private void UpdateTitle()
    {
        // A leading dot marks unsaved changes; the name is the file name, or a fixed label when
        // there is no path.
        string name = _path is null ? "Untitled capture" : System.IO.Path.GetFileName(_path);
        string title = $"{(_document.IsDirty ? "● " : "")}{name} — RED editor";
        TitleText.Text = title;
        Title = title;
    }

    /// <summary>
    /// Flattens the image and the committed items into an encoded stream. Pending text is committed
    /// first so it is included, while any drag draft is left out. The translation moves the crop
    /// origin to (0,0) in a target the size of the output bounds. The quality argument matters only
    /// for JPEG. The stream is rewound so readers start at its beginning, and the caller owns it.
    /// Returns null if the image has not loaded.
    /// </summary>
    private async Task<InMemoryRandomAccessStream?> RenderAsync(CanvasBitmapFileFormat format)
    {
        CommitText();
        if (_image is null) return null;
        var output = _document.OutputBounds;
        using var target = new CanvasRenderTarget(Surface.Device, MathF.Round(output.Width), MathF.Round(output.Height), 96);
        using (var ds = target.CreateDrawingSession())
        {
            ds.Clear(Colors.Transparent);
            ds.Transform = Matrix3x2.CreateTranslation(-output.X, -output.Y);
            AnnotationRenderer.Draw(ds, _image, _document.State.Items);
        }
        var stream = new InMemoryRandomAccessStream();
        await target.SaveAsync(stream, format, 0.92f);
        stream.Seek(0);
        return stream;
    }

    /// <summary>
    /// Returns false, after showing a warning, when the clipboard cannot be written, so callers
    /// such as CopyAndMaybeCloseAsync keep the window open.
    /// </summary>
    private async Task<bool> CopyAsync()
    {
        using var png = await RenderAsync(CanvasBitmapFileFormat.Png);
        if (png is null) return false;
        if (!await ScreenshotService.TryCopyAsync(png))
        {
            ShowStatus("Couldn't reach the clipboard (another app is using it). Try Copy again.", InfoBarSeverity.Warning);
            return false;
        }
        ShowStatus("Copied to clipboard", InfoBarSeverity.Success);
        return true;
    }

    /// <summary>
    /// Without a path this becomes Save As. Once the file is written, the result is true even if
    /// the optional clipboard copy fails, because CopyAsync has already reported that failure.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_path is null) return await SaveAsAsync();
        if (!await WriteFileAsync(_path)) return false;
        if (!App.Services.Config.Settings.ScreenshotCopyToClipboard) ShowStatus("Saved", InfoBarSeverity.Success);
        else if (await CopyAsync()) ShowStatus("Saved and copied", InfoBarSeverity.Success);
        return true;
    }

    private async Task<bool> SaveAsAsync()
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        picker.SuggestedFileName = _path is null ? $"Screenshot {DateTime.Now:yyyy-MM-dd HHmmss}" : System.IO.Path.GetFileNameWithoutExtension(_path) + " (edited)";
        picker.FileTypeChoices.Add("PNG image", [".png"]);
        picker.FileTypeChoices.Add("JPEG image", [".jpg"]);
        // A desktop WinUI window must give the picker its handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return false;
        if (!await WriteFileAsync(file.Path)) return false;
        // The path changes only after a successful write, so later Save calls overwrite the newly
        // chosen file.
        _path = file.Path;
        UpdateTitle();
        ShowStatus($"Saved {file.Name}", InfoBarSeverity.Success);
        return true;
    }

    private async Task<bool> WriteFileAsync(string path)
    {
        // .jpg and .jpeg (any case) are encoded as JPEG; every other extension gets PNG.
        var format = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? CanvasBitmapFileFormat.Jpeg : CanvasBitmapFileFormat.Png;
        using var encoded = await RenderAsync(format);
        if (encoded is null) return false;
        try
        {
            await using (var file = File.Create(path))
                await encoded.AsStreamForRead().CopyToAsync(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus($"Couldn't save: {ex.Message}", InfoBarSeverity.Error);
            return false;
        }
        // After a successful write the document is marked clean, the title loses its dirty marker
        // and other parts of the app are told the file at this path changed.
        _document.MarkSaved();
        UpdateTitle();
        App.Services.Screenshots.NotifyChanged(path);
        return true;
    }

    private void ShowStatus(string message, InfoBarSeverity severity)
    {
        Status.Message = message;
        Status.Severity = severity;
        Status.IsOpen = true;
    }

    /// <summary>
    /// Gives room for the image plus fixed chrome margins, with a minimum window size, capped at
    /// 85% of the work area and centered in it. For example, at 144 DPI (scale 1.5), a 1920x1080
    /// image in a 2560x1400 work area gives max(1140, 1992) = 1992 by max(780, 1305) = 1305, capped
    /// to 1992 by 1190.
    /// </summary>
    private void SizeToImage(int width, int height)
    {
        double scale = DevDock.Interop.NativeMethods.GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        int windowWidth = Math.Max((int)(760 * scale), width + (int)(48 * scale));
        int windowHeight = Math.Max((int)(520 * scale), height + (int)(150 * scale));
        int maxWidth = (int)(work.Width * 0.85), maxHeight = (int)(work.Height * 0.85);
        int w = Math.Min(windowWidth, maxWidth), h = Math.Min(windowHeight, maxHeight);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h));
    }

    /// <summary>
    /// Cancel must be set before the first await, because the closing event only sees it while the
    /// handler runs synchronously. The window is then closed again with _closeConfirmed set. If the
    /// save is cancelled or fails, no case matches and the window stays open, and Cancel in the
    /// dialog does the same.
    /// </summary>
    private async void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        CommitText();
        if (_closeConfirmed || !_document.IsDirty) return;
        args.Cancel = true;
        var dialog = new ContentDialog
        {
            Title = "Save your changes?",
            Content = "Your marks on this screenshot haven't been saved.",
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Don't save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        switch (await dialog.ShowAsync())
        {
            case ContentDialogResult.Primary when await SaveAsync():
            case ContentDialogResult.Secondary:
                _closeConfirmed = true;
                Close();
                break;
        }
    }
}
