/*
 * Aligns two texts by their normalised line keys with Myers, then walks the edit script into
 * side-by-side rows. Deletions are paired with insertions as modified rows, and each pair gets a
 * second, character-level Myers pass to find the changed spans. Compare drives everything:
 * SplitLines supplies the lines, Normalize builds the keys, and IntraLine and Extend build the
 * spans. The rows and hunk starts form a DiffResult, whose counts are recomputed from the rows on
 * every access.
 */
namespace DevDock.Core.Diff;

/// <summary>Row-level classification of one row of the side-by-side view.</summary>
public enum DiffKind { Equal, Modified, Deleted, Added }

/// <summary>How whitespace takes part in the line comparison.</summary>
public enum WhitespaceMode { Compare, IgnoreLeadingTrailing, IgnoreAll }

/// <summary>A half-open character range inside a row's text, pointing at the span that
/// actually changed between the two lines.</summary>
public readonly record struct DiffSpan(int Start, int Length);

/// <summary>One visual row.  For <see cref="DiffKind.Equal"/> rows both sides are the same line;
/// for <see cref="DiffKind.Deleted"/> the right side is null, and vice versa.</summary>
public sealed record DiffRow(DiffKind Kind, int? LeftNumber, string? Left, int? RightNumber,
    string? Right, IReadOnlyList<DiffSpan> LeftChanges, IReadOnlyList<DiffSpan> RightChanges);

/// <summary>
/// HunkStarts holds the row index where each run of non-equal rows begins, so an empty list means
/// no row differs.
/// </summary>
public sealed record DiffResult(IReadOnlyList<DiffRow> Rows, IReadOnlyList<int> HunkStarts)
{
    public int Added    => Rows.Count(r => r.Kind == DiffKind.Added);
    public int Deleted  => Rows.Count(r => r.Kind == DiffKind.Deleted);
    public int Modified => Rows.Count(r => r.Kind == DiffKind.Modified);
    public bool Identical => HunkStarts.Count == 0;
}

/// <summary>Line diff for the side-by-side view, with the changed character spans of
/// each replaced line.</summary>
public static class TextDiff
{
    /// <summary>How many changed lines one comparison will track.  Myers degenerates on
    /// files that disagree everywhere, and at that point a flat replacement renders
    /// better than a painstaking one.</summary>
    private const int MaxLineEdits = 4000;

    /// <summary>Changed characters inside one replaced line that the alignment will track.</summary>
    private const int MaxCharEdits = 400;

    /// <summary>Characters per line fed to the intra-line pass at all; longer lines are
    /// compared verbatim and reported whole as changed.</summary>
    private const int MaxIntraLineLength = 4000;

    public static DiffResult Compare(string left, string right, DiffOptions? options = null)
    {
        // The default options compare whitespace as it stands.
        options ??= new DiffOptions(false, WhitespaceMode.Compare);
        var a = SplitLines(left);
        var b = SplitLines(right);

        // Whitespace / case handling compares a normalised form while the rows keep the
        // original text.
        var keyA = a.Select(l => Normalize(l, options)).ToArray();
        var keyB = b.Select(l => Normalize(l, options)).ToArray();
        // Keys are compared ordinally because Normalize has already folded case when that is asked
        // for.
        var edits = Myers.Diff(keyA.Length, keyB.Length,
            (i, j) => string.Equals(keyA[i], keyB[j], StringComparison.Ordinal), MaxLineEdits);

        var comparison = options.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // The capacity assumes roughly one row per line of the longer side.
        var rows = new List<DiffRow>(Math.Max(a.Count, b.Count));
        var hunks = new List<int>();
        // i and j index the left and right lines and op indexes the edit script; Equal advances
        // both sides, Delete only i, Insert only j.
        int i = 0, j = 0, op = 0;
        while (op < edits.Count)
        {
            if (edits[op] == EditOp.Equal)
            {
                rows.Add(new DiffRow(DiffKind.Equal, i + 1, a[i], j + 1, b[j],
                    Array.Empty<DiffSpan>(), Array.Empty<DiffSpan>()));
                i++; j++; op++;
                continue;
            }

            // Gather a run of edits; matching the usual hunk convention we keep deletions
            // first and pair them off against the insertions in order, so a changed line
            // shows up on one row rather than as a delete above an add.
            var deleted  = new List<int>();
            var inserted = new List<int>();
            while (op < edits.Count && edits[op] != EditOp.Equal)
            {
                if (edits[op] == EditOp.Delete) deleted.Add(i++);
                else inserted.Add(j++);
                op++;
            }

            // The hunk starts at the index the next row will take.
            hunks.Add(rows.Count);
            var pairs = Math.Min(deleted.Count, inserted.Count);
            for (var k = 0; k < Math.Max(deleted.Count, inserted.Count); k++)
            {
                if (k < pairs)
                {
                    // Spans are taken from the original text, so whitespace differences inside a
                    // paired line are still marked, while case follows IgnoreCase.
                    var (lc, rc) = IntraLine(a[deleted[k]], b[inserted[k]], comparison);
                    rows.Add(new DiffRow(DiffKind.Modified, deleted[k] + 1, a[deleted[k]],
                        inserted[k] + 1, b[inserted[k]], lc, rc));
                }
                else if (k < deleted.Count)
                    rows.Add(new DiffRow(DiffKind.Deleted, deleted[k] + 1, a[deleted[k]],
                        null, null, Array.Empty<DiffSpan>(), Array.Empty<DiffSpan>()));
                else
                    rows.Add(new DiffRow(DiffKind.Added, null, null, inserted[k] + 1,
                        b[inserted[k]], Array.Empty<DiffSpan>(), Array.Empty<DiffSpan>()));
            }
        }
        return new DiffResult(rows, hunks);
    }

    /// <summary>Splits text into lines — <c>\r\n</c>, <c>\r</c> and <c>\n</c> are all the
    /// same line break.</summary>
    public static IReadOnlyList<string> SplitLines(string text)
    {
        // Empty text yields no lines rather than one empty line.
        if (text.Length == 0) return Array.Empty<string>();
        // A trailing newline does not manufacture an empty final row.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // "a\n" splits to ["a", ""] and keeps only "a"; only one trailing empty entry is dropped,
        // so "a\n\n" keeps one blank line.
        if (lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static string Normalize(string line, DiffOptions options)
    {
        // IgnoreAll drops every whitespace character, inner ones too, so "a b" and "ab" match.
        var text = options.Whitespace switch
        {
            WhitespaceMode.IgnoreLeadingTrailing => line.Trim(),
            WhitespaceMode.IgnoreAll => string.Concat(line.Where(c => !char.IsWhiteSpace(c))),
            _ => line,
        };
        // Upper-casing the key lets the ordinal key comparison ignore case.
        return options.IgnoreCase ? text.ToUpperInvariant() : text;
    }

    /// <summary>Character spans that changed inside one replaced line, as a Myers run over
    /// the two lines' characters.  Adjacent changes coalesce into one span so the view
    /// underlines a word rather than flickering over alternate characters.</summary>
    private static (IReadOnlyList<DiffSpan> Left, IReadOnlyList<DiffSpan> Right) IntraLine(
        string left, string right, StringComparison comparison)
    {
        // Overlong lines skip the character pass and are marked changed from start to end.
        if (left.Length > MaxIntraLineLength || right.Length > MaxIntraLineLength)
            return ([new DiffSpan(0, left.Length)], [new DiffSpan(0, right.Length)]);

        // Each character pair is compared on its own, with the same case rule as the rows.
        var ops = Myers.Diff(left.Length, right.Length,
            (i, j) => string.Compare(left, i, right, j, 1, comparison) == 0, MaxCharEdits);

        var ls = new List<DiffSpan>();
        var rs = new List<DiffSpan>();
        int i = 0, j = 0;
        // Left spans index into the left line and right spans into the right line; Equal steps
        // advance both.
        foreach (var op in ops)
        {
            switch (op)
            {
                case EditOp.Equal:  i++; j++; break;
                case EditOp.Delete: Extend(ls, i++); break;
                case EditOp.Insert: Extend(rs, j++); break;
            }
        }
        return (ls, rs);
    }

    private static void Extend(List<DiffSpan> spans, int index)
    {
        // An index directly after the last span lengthens that span; otherwise a new span starts,
        // so indices 2, 3 and 5 give spans (2,2) and (5,1).
        if (spans.Count > 0 && spans[^1].Start + spans[^1].Length == index)
            spans[^1] = spans[^1] with { Length = spans[^1].Length + 1 };
        else
            spans.Add(new DiffSpan(index, 1));
    }
}
