namespace DevDock.Core.Diff;

/// <summary>Comparison options for the diff. <see cref="WhitespaceMode.Compare"/> is the
/// default, and case is compared unless <see cref="IgnoreCase"/> is set.</summary>
public sealed record DiffOptions(
    bool IgnoreCase = false,
    WhitespaceMode Whitespace = WhitespaceMode.Compare);
