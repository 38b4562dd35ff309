/*
 * Immutable tray menu entry, where an entry without an action becomes a separator.
 */
using System;

namespace DevDock.Services;

public sealed record TrayMenuItem(string Text, Action? Action)
{
    public static readonly TrayMenuItem Separator = new("-", null);

    public bool IsSeparator => Action is null;
}
