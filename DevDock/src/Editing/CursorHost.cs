using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace DevDock.Editing;

/// <summary>A panel that sets the pointer shape over its content.</summary>
public partial class CursorHost : Grid
{
    public void SetCursor(InputSystemCursorShape shape) => ProtectedCursor = InputSystemCursor.Create(shape);
}
