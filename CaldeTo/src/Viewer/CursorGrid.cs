/*
 * Lets outside code set this Grid's system cursor shape, or clear it by passing null.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Viewer;

internal sealed class CursorGrid : Grid
{
    public void SetCursor(InputSystemCursorShape? shape) => ProtectedCursor = shape is null ? null : InputSystemCursor.Create(shape.Value);
}
