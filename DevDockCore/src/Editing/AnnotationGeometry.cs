using System;
using System.Numerics;

namespace DevDock.Core.Editing;

/// <summary>Geometry helpers shared by the annotation renderers.</summary>
public static class AnnotationGeometry
{
    /// <summary>Replaces the alpha byte of an ARGB colour.</summary>
    public static uint WithAlpha(uint argb, byte alpha) => (argb & 0x00FFFFFFu) | ((uint)alpha << 24);

    /// <summary>Computes the arrowhead for a line from <paramref name="from"/> to <paramref name="to"/>:
    /// the tip, the two barb points and the point where the shaft should end. Returns null for
    /// lines too short to carry a head.</summary>
    public static (Vector2 Tip, Vector2 Left, Vector2 Right, Vector2 LineEnd)? ArrowHead(Vector2 from, Vector2 to, float thickness)
    {
        Vector2 delta = to - from;
        float length = delta.Length();
        if (length < 2f) return null;

        Vector2 dir = delta / length;
        float headLength = MathF.Min(MathF.Max(12f, thickness * 4f), length * 0.6f);
        float halfWidth = headLength * 0.55f;
        var normal = new Vector2(-dir.Y, dir.X);
        Vector2 back = to - dir * headLength;
        return (to, back + normal * halfWidth, back - normal * halfWidth, to - dir * (headLength * 0.8f));
    }
}
