/*
 * Maps keys pressed on the art list sheet to drawing commands, but only while the view model's
 * state allows adding stickers through actions. Escape cancels a pending drawing, 1, 2 and 3 start
 * rectangle, circle and square drawing, and L starts boundary drawing. The select-all button
 * passes straight to the view model.
 */
using System;
using System.Collections.Generic;
using BriroLia.Helpers;
using BriroLia.Models;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using VirtualKey = Windows.System.VirtualKey;

namespace BriroLia.Views;

/// <summary>
/// Right inspector panel. Visibility is state-driven.
/// </summary>
public sealed partial class InspectorView : UserControl
{
/// <summary>
/// Paths are compared ignoring case, so "A.png" and "a.PNG" count as one entry.
/// </summary>
private readonly HashSet<string> _draggedStickerPaths = new(StringComparer.OrdinalIgnoreCase);
private bool _dragWasSheet;

// -------------------------------------------------------------------------
// Art List Editor — drawing shortcuts & lasso selection
// -------------------------------------------------------------------------

private void ArtListSheet_KeyDown(object sender, KeyRoutedEventArgs e)
{
    // Comparing with true makes a null State block every shortcut.
    if (ViewModel.State?.CanAddStickersViaActions != true)
    {
        return;
    }

    // Keys not listed leave Handled false and keep routing to other handlers.
    switch (e.Key)
    {
        case VirtualKey.Escape when e.Key == VirtualKey.Escape:
            ArtListSheet.CancelPendingDrawing();
            // Marking the key handled stops it from reaching handlers further up the tree.
            e.Handled = true;
            break;

        case VirtualKey.Number1 when e.Key == VirtualKey.Number1:
            ArtListSheet.StartDrawing(DrawMode.Rectangle);
            e.Handled = true;
            break;

        case VirtualKey.Number2 when e.Key == VirtualKey.Number2:
            ArtListSheet.StartDrawing(DrawMode.Circle);
            e.Handled = true;
            break;

        case VirtualKey.Number3 when e.Key == VirtualKey.Number3:
            ArtListSheet.StartDrawing(DrawMode.Square);
            e.Handled = true;
            break;

        case VirtualKey.L when e.Key == VirtualKey.L:
            ArtListSheet.StartBoundaryDrawing();
            e.Handled = true;
            break;
    }
}

private void SelectAllStickersButton_Click(object sender, RoutedEventArgs e)
{
    ViewModel.SelectAllArtListPlacements();
}

private void ArtListSheet_KeyUp(object sender, KeyRoutedEventArgs e)
{
}

private void ArtListSheet_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
{
}
}
