/*
 * Tests TextDiff.Compare, which lines up two texts into rows marked Equal, Modified, Deleted or
 * Added, groups changed rows into hunks, counts each kind and marks changed character spans. The
 * tests also cover its whitespace, case and line-ending rules.
 */
using DevDock.Core.Diff;

namespace DevDock.Core.Tests;

public class CompareTests
{
    [Fact]
    public void Compare_pairs_changed_lines_groups_hunks_and_marks_changed_spans()
    {
        var result = TextDiff.Compare("one\ntwo\nthree\nfour\nfive\n", "one\nTwo!\nthree\nfive\nsix");

        // "two" and "Two!" pair into one Modified row, "four" has no partner and is Deleted, and
        // "six" is Added.
        Assert.Equal([DiffKind.Equal, DiffKind.Modified, DiffKind.Equal, DiffKind.Deleted, DiffKind.Equal, DiffKind.Added],
            result.Rows.Select(r => r.Kind));
        // Each change is split from the next by an Equal row, so hunks start at rows 1, 3 and 5.
        Assert.Equal([1, 3, 5], result.HunkStarts);
        Assert.Equal((1, 1, 1), (result.Modified, result.Deleted, result.Added));
        Assert.False(result.Identical);

        var changed = result.Rows[1];
        Assert.Equal((2, "two", 2, "Two!"), (changed.LeftNumber, changed.Left, changed.RightNumber, changed.Right));
        Assert.Equal([new DiffSpan(0, 1)], changed.LeftChanges);
        // Spans are start and length: the case change at 0 on both sides, and the added "!" at 3
        // on the right only.
        Assert.Equal([new DiffSpan(0, 1), new DiffSpan(3, 1)], changed.RightChanges);
        Assert.Equal((4, null, null), (result.Rows[3].LeftNumber, result.Rows[3].RightNumber, result.Rows[3].Right));
    }

    [Theory]
    [InlineData("a b\n", "  a b  \n", WhitespaceMode.Compare, false)]
    [InlineData("a b\n", "  a b  \n", WhitespaceMode.IgnoreLeadingTrailing, true)]
    [InlineData("a b\n", "a  b\n", WhitespaceMode.IgnoreLeadingTrailing, false)]
    [InlineData("a b\n", "ab\n", WhitespaceMode.IgnoreAll, true)]
    public void Whitespace_modes_decide_which_lines_match(string left, string right, WhitespaceMode mode, bool identical)
    {
        Assert.Equal(identical, TextDiff.Compare(left, right, new DiffOptions(false, mode)).Identical);
    }

    [Fact]
    public void Ignore_case_matches_lines_and_spans_follow_the_case_rule()
    {
        Assert.False(TextDiff.Compare("Hello", "hello").Identical);
        Assert.True(TextDiff.Compare("Hello", "hello", new DiffOptions(IgnoreCase: true)).Identical);

        // With case ignored, the row is still Modified because of the double space, and only that
        // extra space at index 6 is marked.
        var row = TextDiff.Compare("Hello  world", "hello world", new DiffOptions(true)).Rows.Single();
        Assert.Equal(DiffKind.Modified, row.Kind);
        Assert.Equal([new DiffSpan(6, 1)], row.LeftChanges);
        Assert.Empty(row.RightChanges);
    }

    [Fact]
    public void Line_endings_are_one_break_and_a_trailing_break_adds_no_row()
    {
        // CR LF, CR and LF each count as one break, and a final break adds no empty row.
        Assert.True(TextDiff.Compare("a\r\nb\rc\n", "a\nb\nc").Identical);
        Assert.Equal(["a", ""], TextDiff.SplitLines("a\n\n"));
        Assert.Empty(TextDiff.Compare("", "").Rows);
        Assert.Equal(DiffKind.Added, TextDiff.Compare("", "x").Rows.Single().Kind);
    }
}
