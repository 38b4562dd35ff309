using System;
using System.Collections.Generic;
using System.Linq;

namespace DevDock.Core.Diff;

/// <summary>Myers' O(ND) difference algorithm over token sequences. The caller reports token
/// equality through a delegate. The middle of each sequence is searched with a frontier array
/// and one saved trace per edit, then walked backwards to an edit script with one entry per
/// token.</summary>
internal static class Myers
{
    /// <summary>Diffs token sequences n and m (equality by <paramref name="equals"/>).
    /// Leading and trailing equal tokens never enter the search; once the search exceeds
    /// <paramref name="maxEdits"/> the remaining middle reports as changed wholesale.</summary>
    public static List<EditOp> Diff(int n, int m, Func<int, int, bool> equals, int maxEdits)
    {
        int prefix = 0;
        while (prefix < n && prefix < m && equals(prefix, prefix)) prefix++;
        int suffix = 0;
        while (suffix < n - prefix && suffix < m - prefix && equals(n - 1 - suffix, m - 1 - suffix)) suffix++;

        var ops = new List<EditOp>(n + m);
        ops.AddRange(Enumerable.Repeat(EditOp.Equal, prefix));
        ops.AddRange(Middle(prefix, n - suffix, prefix, m - suffix, equals, maxEdits));
        ops.AddRange(Enumerable.Repeat(EditOp.Equal, suffix));
        return ops;
    }

    private static IEnumerable<EditOp> Middle(int aStart, int aEnd, int bStart, int bEnd,
                                              Func<int, int, bool> equals, int maxEdits)
    {
        int n = aEnd - aStart, m = bEnd - bStart;
        if (n == 0 || m == 0)
            return Enumerable.Concat(
                Enumerable.Repeat(EditOp.Delete, n),
                Enumerable.Repeat(EditOp.Insert, m));

        int max = n + m;
        int off = max + 1;
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();

        // Forward pass: v[k + off] is the furthest x reachable with d edits along diagonal
        // k = x - y. Each saved snapshot holds diagonals -(d+1)..d+1 for the backtrack.
        for (int d = 0, limit = Math.Min(max, maxEdits); d <= limit; d++)
        {
            var snapshot = new int[2 * d + 3];
            Array.Copy(v, off - d - 1, snapshot, 0, snapshot.Length);
            trace.Add(snapshot);
            for (int k = -d; k <= d; k += 2)
            {
                int x = (k == -d || (k != d && v[off + k - 1] < v[off + k + 1])) ? v[off + k + 1] : v[off + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && equals(aStart + x, bStart + y)) { x++; y++; }
                v[off + k] = x;
                if (x >= n && y >= m) return Backtrack(trace, n, m);
            }
        }

        return Enumerable.Concat(
            Enumerable.Repeat(EditOp.Delete, n),
            Enumerable.Repeat(EditOp.Insert, m));
    }

    private static List<EditOp> Backtrack(List<int[]> trace, int n, int m)
    {
        var ops = new List<EditOp>(n + m);
        int x = n, y = m;

        int Get(int[] snap, int i, int d) => snap[i + d + 1];

        for (int d = trace.Count - 1; d > 0; d--)
        {
            var snap = trace[d];
            int k = x - y;
            int kp = (k == -d || (k != d && Get(snap, k - 1, d) < Get(snap, k + 1, d))) ? k + 1 : k - 1;
            int px = Get(snap, kp, d), py = px - kp;
            while (x > px && y > py) { ops.Add(EditOp.Equal); x--; y--; }
            ops.Add(x == px ? EditOp.Insert : EditOp.Delete);
            x = px; y = py;
        }
        while (x > 0 && y > 0) { ops.Add(EditOp.Equal); x--; y--; }

        ops.Reverse();
        return ops;
    }
}
