/*
 * A button that sends pointer press, move and release to optional callbacks instead of the base
 * handlers, so its owner can drive dragging. Its cursor switches between a shared move cursor and
 * a shared resize cursor.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Kalends;

internal sealed class EventTile : Button
{
    private static readonly InputSystemCursor MoveCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);
    private static readonly InputSystemCursor ResizeCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeNorthSouth);
    internal Action<PointerRoutedEventArgs>? Press, Move, Release;
    /// <summary>
    /// Any shape other than SizeAll gives the resize cursor.
    /// </summary>
    internal void SetCursor(InputSystemCursorShape shape) => ProtectedCursor = shape == InputSystemCursorShape.SizeAll ? MoveCursor : ResizeCursor;
    protected override void OnPointerPressed(PointerRoutedEventArgs e)
    {
        // Only left-button presses reach Press; other presses fall through to the base Button
        // handling.
        if (Press is not null && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Press(e); else base.OnPointerPressed(e);
    }
    protected override void OnPointerMoved(PointerRoutedEventArgs e) { if (Move is not null) Move(e); else base.OnPointerMoved(e); }
    protected override void OnPointerReleased(PointerRoutedEventArgs e) { if (Release is not null) Release(e); else base.OnPointerReleased(e); }
}
