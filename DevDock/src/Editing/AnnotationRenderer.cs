/*
 * Paints a bitmap and then its vector annotations onto a Win2D drawing session. Draw renders every
 * pixelate annotation first, then passes the whole list to DrawItem, which picks a drawing routine
 * by each item's runtime type. Pixelate items have no case in DrawItem, so they are painted only
 * once. Colors arrive as packed ARGB uints, and IsLight picks a contrasting outline or label color
 * for them.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Numerics;
using DevDock.Core.Editing;
using UIColor = Windows.UI.Color;

namespace DevDock.Editing;

/// <summary>Vektör açıklamaları Win2D ile çizer (D2D donanım hızlandırma).</summary>
internal static class AnnotationRenderer
{
    /// <summary>
    /// One shared stroke style with round caps and joins, used by rectangles, pen paths, arrow
    /// shafts and text outlines.
    /// </summary>
    private static readonly CanvasStrokeStyle RoundStroke = new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };

    public static void Draw(CanvasDrawingSession ds, CanvasBitmap image, IEnumerable<Annotation> items)
    {
        ds.DrawImage(image);
        // The sequence is enumerated twice, so anything that is not already a read-only collection
        // is copied to a list once.
        var list = items as IReadOnlyCollection<Annotation> ?? items.ToList();
        // Piksellemeyi önce çiz, diğer açıklamalar üstünde kalsın.
        foreach (var p in list.OfType<PixelateAnnotation>()) DrawPixelate(ds, image, p);
        foreach (var item in list) DrawItem(ds, item);
    }

    public static void DrawItem(CanvasDrawingSession ds, Annotation item)
    {
        // Types with no case here draw nothing, as do pens with fewer than two points.
        switch (item)
        {
            case ArrowAnnotation a: DrawArrow(ds, a); break;
            case RectangleAnnotation r: ds.DrawRectangle(ToRect(r.Bounds), ToColor(r.Color), r.Thickness, RoundStroke); break;
            case HighlightAnnotation h: ds.FillRectangle(ToRect(h.Bounds), ToColor(AnnotationGeometry.WithAlpha(h.Color, 102))); break;
            // At least two points are needed to form a segment.
            case PenAnnotation pen when pen.Points.Length > 1:
                using (var pb = new CanvasPathBuilder(ds))
                {
                    pb.BeginFigure(pen.Points[0]);
                    for (var i = 1; i < pen.Points.Length; i++) pb.AddLine(pen.Points[i]);
                    pb.EndFigure(CanvasFigureLoop.Open);
                    using var geo = CanvasGeometry.CreatePath(pb);
                    ds.DrawGeometry(geo, ToColor(pen.Color), pen.Thickness, RoundStroke);
                }
                break;
            case TextAnnotation t: DrawText(ds, t); break;
            case StepAnnotation s: DrawStep(ds, s); break;
        }
    }

    /// <summary>Orijinal görüntünün kırpılmış bölgesini pikseller.</summary>
    public static void DrawPixelate(CanvasDrawingSession ds, CanvasBitmap image, PixelateAnnotation p)
    {
        var r = p.Bounds.ClampTo(image.SizeInPixels.Width, image.SizeInPixels.Height);
        // Regions narrower or shorter than one pixel after clamping are skipped.
        if (r.Width < 1 || r.Height < 1) return;
        // Block size is at least 2, so the downscale always coarsens the image.
        var block = Math.Max(2, p.BlockSize);
        var rect = ToRect(r);
        using var crop = new CropEffect { Source = image, SourceRectangle = rect, BorderMode = EffectBorderMode.Hard };
        // Moving the crop to the origin makes both scale effects work from the region's corner, so
        // the blocks align with it. For example, with block 8 and a 100x50 region at (20,30), it
        // shrinks to 12.5x6.25, is enlarged back in 8-pixel blocks, is trimmed to 100x50 and is
        // drawn at (20,30).
        using var moved = new Transform2DEffect { Source = crop, TransformMatrix = Matrix3x2.CreateTranslation(-r.X, -r.Y), BorderMode = EffectBorderMode.Hard };
        using var small = new ScaleEffect { Source = moved, Scale = new Vector2(1f / block), InterpolationMode = CanvasImageInterpolation.HighQualityCubic, BorderMode = EffectBorderMode.Hard };
        using var big = new ScaleEffect { Source = small, Scale = new Vector2(block), InterpolationMode = CanvasImageInterpolation.NearestNeighbor, BorderMode = EffectBorderMode.Hard };
        using var clip = new CropEffect { Source = big, SourceRectangle = new Windows.Foundation.Rect(0, 0, r.Width, r.Height), BorderMode = EffectBorderMode.Hard };
        // The opaque gray fill covers the original pixels wherever the effect output is
        // transparent.
        ds.FillRectangle(rect, UIColor.FromArgb(255, 128, 128, 128));
        ds.DrawImage(clip, new Vector2(r.X, r.Y));
    }

    private static void DrawArrow(CanvasDrawingSession ds, ArrowAnnotation a)
    {
        var color = ToColor(a.Color);
        var head = AnnotationGeometry.ArrowHead(a.From, a.To, a.Thickness);
        // A null head means no arrow is drawn at all.
        if (head is not { } p) return;
        // The shaft stops at LineEnd, and the filled head triangle covers the rest of the way to
        // Tip.
        ds.DrawLine(a.From, p.LineEnd, color, a.Thickness, RoundStroke);
        using var barbs = CanvasGeometry.CreatePolygon(ds, [p.Tip, p.Left, p.Right]);
        ds.FillGeometry(barbs, color);
    }

    private static void DrawText(CanvasDrawingSession ds, TextAnnotation t)
    {
        using var format = new CanvasTextFormat { FontFamily = "Segoe UI", FontSize = t.FontSize, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, WordWrapping = CanvasWordWrapping.NoWrap };
        using var layout = new CanvasTextLayout(ds, t.Text, format, 0, 0);
        using var geo = CanvasGeometry.CreateText(layout);
        // Light text gets a dark outline and dark text a light one, so it reads on any background.
        var outline = IsLight(t.Color) ? UIColor.FromArgb(220, 0, 0, 0) : UIColor.FromArgb(235, 255, 255, 255);
        // The outline is stroked before the fill, so the glyphs cover its inner half. Its width is
        // FontSize/7 with a minimum of 2, so size 28 gives 4.
        ds.DrawGeometry(geo, t.Position, outline, MathF.Max(2, t.FontSize / 7f), RoundStroke);
        ds.DrawTextLayout(layout, t.Position, ToColor(t.Color));
    }

    private static void DrawStep(CanvasDrawingSession ds, StepAnnotation s)
    {
        ds.FillCircle(s.Center, s.Radius, ToColor(s.Color));
        ds.DrawCircle(s.Center, s.Radius, UIColor.FromArgb(230, 255, 255, 255), MathF.Max(1.5f, s.Radius / 8f));
        // Two-digit numbers use a smaller font. With radius 16, "5" is set at 20 and "12" at 16.
        using var f = new CanvasTextFormat { FontFamily = "Segoe UI", FontSize = s.Radius * (s.Number > 9 ? 1f : 1.25f), FontWeight = Microsoft.UI.Text.FontWeights.Bold, HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center };
        // The text is centred in the circle's bounding square.
        var box = new Windows.Foundation.Rect(s.Center.X - s.Radius, s.Center.Y - s.Radius, s.Radius * 2, s.Radius * 2);
        ds.DrawText(s.Number.ToString(), box, IsLight(s.Color) ? UIColor.FromArgb(255, 0, 0, 0) : UIColor.FromArgb(255, 255, 255, 255), f);
    }

    /// <summary>
    /// Unpacks A, R, G, B from the high byte down. For example, 0x80FF0000 gives alpha 128 and pure
    /// red.
    /// </summary>
    public static UIColor ToColor(uint argb) => UIColor.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    public static Windows.Foundation.Rect ToRect(RectF r) => new(r.X, r.Y, r.Width, r.Height);
    /// <summary>
    /// This is a weighted luma with a cutoff of 170 of 255. Yellow gives 0.299*255 + 0.587*255 ≈
    /// 226, so it counts as light.
    /// </summary>
    private static bool IsLight(uint argb) => 0.299 * ((argb >> 16) & 0xFF) + 0.587 * ((argb >> 8) & 0xFF) + 0.114 * (argb & 0xFF) > 170;
}
