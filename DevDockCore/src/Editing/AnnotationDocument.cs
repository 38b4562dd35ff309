/*
 * The editor's document: the annotations on one image and its crop, kept as immutable states.
 * Every edit pushes the previous state onto the undo stack and clears the redo stack; the dirty
 * mark compares the current state with the one last saved.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace DevDock.Core.Editing;

/// <summary>The base of every annotation record.</summary>
public abstract record Annotation;

/// <summary>An arrow from <see cref="From"/> to <see cref="To"/>.</summary>
public sealed record ArrowAnnotation(Vector2 From, Vector2 To, uint Color, float Thickness) : Annotation;

/// <summary>A rectangle in image pixels.</summary>
public readonly record struct RectF(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;

    public float Bottom => Y + Height;

    /// <summary>The rectangle spanned by two corners, whichever way the drag went.</summary>
    public static RectF FromPoints(Vector2 a, Vector2 b) =>
        new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Abs(a.X - b.X), MathF.Abs(a.Y - b.Y));

    /// <summary>The part of this rectangle inside an image of the given size (empty when none).</summary>
    public RectF ClampTo(float width, float height)
    {
        float x = Math.Clamp(X, 0, width), y = Math.Clamp(Y, 0, height);
        return new RectF(x, y, Math.Clamp(Right, 0, width) - x, Math.Clamp(Bottom, 0, height) - y);
    }
}

/// <summary>The annotations of the document and its crop, if any.</summary>
public sealed record DocumentState(ImmutableList<Annotation> Items, RectF? Crop);

/// <summary>Annotations on one image with undo, redo and a dirty mark.</summary>
public sealed class AnnotationDocument
{
    private readonly Stack<DocumentState> _undo = new();
    private readonly Stack<DocumentState> _redo = new();
    private DocumentState _saved;

    public AnnotationDocument(int width, int height)
    {
        Width = width;
        Height = height;
        State = _saved = new DocumentState([], null);
    }

    public int Width { get; }

    public int Height { get; }

    public DocumentState State { get; private set; }

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>True when the document differs from what was last saved.</summary>
    public bool IsDirty => State != _saved;

    /// <summary>The number the next step marker takes.</summary>
    public int NextStepNumber => State.Items.OfType<StepAnnotation>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>The area that is saved: the crop, else the whole image.</summary>
    public RectF OutputBounds => State.Crop ?? new RectF(0, 0, Width, Height);

    public event EventHandler? Changed;

    public void Add(Annotation annotation) => Apply(State with { Items = State.Items.Add(annotation) });

    /// <summary>Crops to the part of <paramref name="crop"/> inside the image; an empty one is ignored.</summary>
    public void SetCrop(RectF crop)
    {
        var clamped = crop.ClampTo(Width, Height);
        if (clamped.Width >= 1 && clamped.Height >= 1)
        {
            Apply(State with { Crop = clamped });
        }
    }

    /// <summary>Removes every annotation and the crop, as one step that can be undone.</summary>
    public void Clear()
    {
        if (State.Items.Count > 0 || State.Crop is not null)
        {
            Apply(new DocumentState([], null));
        }
    }

    public void Undo() => Step(_undo, _redo);

    public void Redo() => Step(_redo, _undo);

    public void MarkSaved()
    {
        _saved = State;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(DocumentState next)
    {
        _undo.Push(State);
        _redo.Clear();
        State = next;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Step(Stack<DocumentState> from, Stack<DocumentState> to)
    {
        if (from.Count == 0)
        {
            return;
        }
        to.Push(State);
        State = from.Pop();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
