/*
 * Grid whose protected pointer cursor can be set from outside code.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace BriroLia;

public sealed class ResizeGrip : Grid
{
    public void SetCursor(InputCursor cursor)
    {
        base.ProtectedCursor = cursor;
    }
}
