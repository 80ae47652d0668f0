/*
 * Handles window menu commands for starting a new session, exiting, packing the sheet and
 * selecting placements. New Session and Exit both await ConfirmDiscardAsync first and stop when it
 * returns false, so a declined prompt changes nothing. A new session clears placements, selection,
 * undo/redo history and the DocumentAssets library group. It then gives the document a fresh
 * DocumentId, restores settings, media and background defaults, and marks the state clean before
 * redrawing.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using System.Text.Json;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow
{
    private async void NewSession_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscardAsync()) return;
        State.Placements.Clear();
        State.SelectedPlacement = null;
        _autoPackedStickerIds.Clear();
        // Removes the DocumentAssets group and its stickers left by the previous document.
        RemoveDocumentAssetsFromLibrary();
        State.DocumentId = Guid.NewGuid();
        undoStack.Clear();
        redoStack.Clear();
        LoadSettingsDefaults();
        ApplyDefaultMedia();
        State.SheetBackgroundImagePath = null;
        State.BackgroundUsesGlobalDefault = true;
        // The background path is cleared and the global-default flag is set first, so
        // ApplySheetBackground works from the reset values.
        ApplySheetBackground();
        _currentSessionFile = null;
        _currentTemplateFile = null;
        State.LayoutLocked = false;
        State.IsTemplateSession = false;
        State.DocumentDisplayName = T("App.untitled", "Untitled");
        State.DocumentModified = false;
        State.MarkClean();
        RenderPlacements();
    }

    private async void Exit_Click(object sender, RoutedEventArgs e)
    {
        if (!await ConfirmDiscardAsync()) return;
        _forceClose = true;
        Close();
    }

    private void RemoveDocumentAssetsFromLibrary()
    {
        var documentAssetsGroup = State.LibraryGroups.FirstOrDefault(g => g.Role == StickerGroupRole.DocumentAssets);
        if (documentAssetsGroup == null) return;
        // Each sticker of the group is removed from the flat State.Stickers list, iterating a
        // ToList snapshot, before the group itself is removed.
        foreach (var s in documentAssetsGroup.Stickers.ToList()) State.Stickers.Remove(s);
        State.LibraryGroups.Remove(documentAssetsGroup);
        // The selection is cleared only when the selected sticker was among those just removed.
        if (State.SelectedSticker != null && !State.Stickers.Contains(State.SelectedSticker))
            State.SelectedSticker = null;
    }

    private void ApplyDefaultMedia()
    {
        // Only the exact value "printOnly" gives index 1; any other value, null included, gives 0,
        // and PrintOnly follows the index.
        State.MediaIndex = AppPreferences.DefaultMediaType == "printOnly" ? 1 : 0;
        State.PrintOnly = State.MediaIndex == 1;
        ApplyMediaSelection(false);
    }

    /// <summary>
    /// While LayoutLocked is true, both pack commands do nothing.
    /// </summary>
    private void AutoPackSheet_Click(object sender, RoutedEventArgs e) { if (!State.LayoutLocked) CmdPackNext(); }
    private void ShufflePackSheet_Click(object sender, RoutedEventArgs e) { if (!State.LayoutLocked) CmdShufflePack(); }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (State.Placements.Count == 0) return;
        State.SelectedSticker = null;
        // The last placement becomes the primary selection; the Count check above keeps [^1] in
        // range.
        State.SelectedPlacement = State.Placements[^1];
        State.SelectedPlacementIds.Clear();
        foreach (var p in State.Placements) State.SelectedPlacementIds.Add(p.Id);
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        State.ClearPlacementSelection();
        SheetCanvasControl?.Invalidate();
    }
}
