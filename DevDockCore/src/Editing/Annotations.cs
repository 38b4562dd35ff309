using System.Collections.Immutable;
using System.Numerics;

namespace DevDock.Core.Editing;

/// <summary>An outlined rectangle.</summary>
public sealed record RectangleAnnotation(RectF Bounds, uint Color, float Thickness) : Annotation;

/// <summary>A filled highlight area.</summary>
public sealed record HighlightAnnotation(RectF Bounds, uint Color) : Annotation;

/// <summary>A freehand stroke through the given points.</summary>
public sealed record PenAnnotation(ImmutableArray<Vector2> Points, uint Color, float Thickness) : Annotation;

/// <summary>A text label placed at a position.</summary>
public sealed record TextAnnotation(Vector2 Position, string Text, uint Color, float FontSize) : Annotation;

/// <summary>A numbered step marker.</summary>
public sealed record StepAnnotation(Vector2 Center, int Number, uint Color, float Radius) : Annotation;

/// <summary>A pixelated area with the given block size.</summary>
public sealed record PixelateAnnotation(RectF Bounds, int BlockSize) : Annotation;
