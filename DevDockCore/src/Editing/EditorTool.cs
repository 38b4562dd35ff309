namespace DevDock.Core.Editing;

/// <summary>The annotation tools the editor offers.</summary>
public enum EditorTool { Arrow, Rectangle, Highlight, Pen, Text, Step, Pixelate, Crop }
