namespace DevDock.Core.Diff;

/// <summary>One step of an edit script.</summary>
internal enum EditOp : byte { Equal, Delete, Insert }
