/*
 * Exercises AnnotationDocument, an editable list of annotations with an optional crop, undo and
 * redo history, a saved marker and a Changed event. It also covers the geometry helpers
 * RectF.FromPoints, RectF.ClampTo and AnnotationGeometry.ArrowHead.
 */
using System.Numerics;
using DevDock.Core.Editing;

namespace DevDock.Core.Tests;

public class AnnotationDocumentTests
{
    private static readonly ArrowAnnotation Arrow = new(new Vector2(10, 10), new Vector2(90, 40), 0xFFFF0000, 5);

    [Fact]
    public void Editing_with_undo_redo_clear_and_crop()
    {
        var doc = new AnnotationDocument(200, 100);
        var changes = 0;
        doc.Changed += (_, _) => changes++;
        Assert.Equal((false, false, false, 1), (doc.IsDirty, doc.CanUndo, doc.CanRedo, doc.NextStepNumber));
        Assert.Equal(new RectF(0, 0, 200, 100), doc.OutputBounds);

        doc.Add(Arrow);
        doc.Add(new StepAnnotation(new Vector2(5, 5), doc.NextStepNumber, 0xFF000000, 12));
        doc.Add(new StepAnnotation(new Vector2(9, 9), doc.NextStepNumber, 0xFF000000, 12));
        Assert.Equal(3, doc.NextStepNumber);
        doc.SetCrop(new RectF(150, 50, 100, 100));
        // The crop is cut to the image: a 100 by 100 box at (150, 50) on a 200 by 100 image keeps
        // only the 50 by 50 part inside it.
        Assert.Equal(new RectF(150, 50, 50, 50), doc.OutputBounds);
        doc.MarkSaved();
        Assert.False(doc.IsDirty);

        doc.Undo();
        Assert.Equal((true, true, new RectF(0, 0, 200, 100)), (doc.IsDirty, doc.CanRedo, doc.OutputBounds));
        doc.Undo();
        Assert.Equal(2, doc.NextStepNumber);
        doc.Redo();
        doc.Redo();
        // Redoing back to the saved point makes the document clean again, so IsDirty depends on
        // the position in history, not on whether edits happened.
        Assert.False(doc.IsDirty);

        doc.Clear();
        Assert.Equal((0, null, true), (doc.State.Items.Count, doc.State.Crop, doc.IsDirty));
        doc.Undo();
        Assert.Equal(3, doc.State.Items.Count);
        // Three adds, the crop, MarkSaved, four undo and redo moves, Clear and the last undo make
        // eleven, so MarkSaved raises Changed too.
        Assert.Equal(11, changes);
    }

    [Fact]
    public void A_new_edit_after_undo_drops_the_redo_steps()
    {
        var doc = new AnnotationDocument(100, 100);
        doc.Add(Arrow);
        doc.Undo();
        doc.Add(new HighlightAnnotation(new RectF(1, 1, 5, 5), 0xFFFFFF00));

        Assert.False(doc.CanRedo);
        Assert.IsType<HighlightAnnotation>(doc.State.Items.Single());
        doc.Redo();
        Assert.IsType<HighlightAnnotation>(doc.State.Items.Single());
    }

    [Fact]
    public void Drag_rectangles_normalise_and_clamp_to_the_image()
    {
        var rect = RectF.FromPoints(new Vector2(50, 40), new Vector2(-10, 70));
        Assert.Equal(new RectF(-10, 40, 60, 30), rect);
        Assert.Equal((50f, 70f), (rect.Right, rect.Bottom));
        Assert.Equal(new RectF(0, 40, 50, 20), rect.ClampTo(80, 60));
        Assert.Equal(0, new RectF(100, 100, 10, 10).ClampTo(80, 60).Width);

        var doc = new AnnotationDocument(80, 60);
        doc.SetCrop(new RectF(100, 100, 10, 10));
        // A crop lying wholly outside the image is refused: no crop is set and no undo step is
        // recorded.
        Assert.Null(doc.State.Crop);
        Assert.False(doc.CanUndo);
    }

    [Fact]
    public void ArrowHead_sits_on_the_tip_and_needs_a_long_enough_line()
    {
        Assert.Null(AnnotationGeometry.ArrowHead(new Vector2(0, 0), new Vector2(1, 1), 3));

        var head = AnnotationGeometry.ArrowHead(new Vector2(0, 0), new Vector2(100, 0), 5)!.Value;
        Assert.Equal(new Vector2(100, 0), head.Tip);
        Assert.Equal((80f, 11f, -11f), (head.Left.X, head.Left.Y, head.Right.Y));
        Assert.Equal(new Vector2(84, 0), head.LineEnd);
    }
}
