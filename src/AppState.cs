using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BriroLia.Device;
using BriroLia.Models;

namespace BriroLia;

/// <summary>
/// The app's shared state: the open document (stickers, library groups, placements, selection,
/// dirty flags, sheet, media and cut settings), the print queue and the job on show, the printer
/// and licence status and the import progress. App builds the one instance (App.State) and every
/// window, view and the device layer work through it.
/// </summary>
public sealed class AppState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised before a sticker's border or fill is changed, with a key for the edited field, so
    /// the window can take one undo snapshot per burst of edits.
    /// </summary>
    public event Action<string>? StickerBorderEditing;

    public AppState()
    {
        Placements.CollectionChanged += (_, _) =>
        {
            MarkDirty();
            Notify(nameof(HasPrintablePlacements));
            Notify(nameof(PlacementCountLabel));
            Notify(nameof(SheetHasPlacementsVisibility));
        };
        Stickers.CollectionChanged += (_, _) => NotifyLibraryCountsChanged();
        LibraryGroups.CollectionChanged += (_, _) => NotifyLibraryCountsChanged();
        JobLogEvents.CollectionChanged += (_, _) => Notify(nameof(JobLogText));
    }

    // MARK: - Document

    public ObservableCollection<StickerItem> Stickers { get; } = new();

    public ObservableCollection<StickerGroupItem> LibraryGroups { get; } = new();

    public ObservableCollection<PlacementItem> Placements { get; } = new();

    public ObservableCollection<BackgroundLibraryItem> BackgroundLibrary { get; } = new();

    public ObservableCollection<CustomMediaTypeItem> CustomMediaTypes { get; } = new();

    private Guid documentId = Guid.NewGuid();
    public Guid DocumentId { get => documentId; set => Set(ref documentId, value); }

    private string documentDisplayName = L10n.Text("App.untitled", "Untitled");
    public string DocumentDisplayName { get => documentDisplayName; set => Set(ref documentDisplayName, value); }

    private bool documentDirty;
    /// <summary>Unsaved edits since the last save, open or new document (what auto-save writes).</summary>
    public bool DocumentDirty { get => documentDirty; private set => Set(ref documentDirty, value); }

    private bool documentModified;
    /// <summary>Set by edits that change the stickers themselves (cut layers, artwork).</summary>
    public bool DocumentModified { get => documentModified; set => Set(ref documentModified, value); }

    public void MarkDirty() => DocumentDirty = true;

    /// <summary>After a save, an open, a new document or a discard: nothing is left unsaved.</summary>
    public void MarkClean()
    {
        DocumentDirty = false;
        DocumentModified = false;
    }

    private bool isTemplateSession;
    public bool IsTemplateSession { get => isTemplateSession; set => Set(ref isTemplateSession, value); }

    private bool layoutLocked;
    public bool LayoutLocked { get => layoutLocked; set { if (SetDocument(ref layoutLocked, value)) Notify(nameof(LayoutLockGlyph)); } }

    /// <summary>The canvas toolbar's lock icon: locked or open.</summary>
    public string LayoutLockGlyph => LayoutLocked ? Icons.TransformLock : Icons.TransformUnlock;

    private string? previewPngData;
    public string? PreviewPngData { get => previewPngData; set => Set(ref previewPngData, value); }

    // MARK: - Library

    public int LibraryStickerCount => Stickers.Count;

    /// <summary>The library panel shows its import prompt while it holds no sticker and no group.</summary>
    private bool LibraryIsEmpty => Stickers.Count == 0 && LibraryGroups.Count == 0;
    public Microsoft.UI.Xaml.Visibility LibraryEmptyVisibility => VisibleIf(LibraryIsEmpty);
    public Microsoft.UI.Xaml.Visibility LibraryContentVisibility => VisibleIf(!LibraryIsEmpty);
    public Microsoft.UI.Xaml.Visibility LibraryCountBadgeVisibility => VisibleIf(Stickers.Count > 0);

    private StickerGroupItem? selectedLibraryGroup;
    public StickerGroupItem? SelectedLibraryGroup { get => selectedLibraryGroup; set => Set(ref selectedLibraryGroup, value); }

    private string libraryLocationName = "";
    public string LibraryLocationName { get => libraryLocationName; set => Set(ref libraryLocationName, value); }

    private string? libraryLocationPath;
    public string? LibraryLocationPath { get => libraryLocationPath; set => Set(ref libraryLocationPath, value); }

    private bool isUsingDefaultLibrary = true;
    public bool IsUsingDefaultLibrary { get => isUsingDefaultLibrary; set { if (Set(ref isUsingDefaultLibrary, value)) Notify(nameof(ClearOrCloseLibraryLabel)); } }

    /// <summary>The default library is cleared (ClearLibrary asks first); an opened one is closed.</summary>
    public string ClearOrCloseLibraryLabel => IsUsingDefaultLibrary
        ? L10n.Text("Menu.clearLibrary", "Clear Library")
        : L10n.Text("Menu.closeLibrary", "Close Library");

    public string VocabStickerLower => L10n.Text("Vocab.stickerLower", "sticker");
    public string VocabStickersLower => L10n.Text("Vocab.stickersLower", "stickers");
    public string VocabStickers => L10n.Text("Vocab.stickers", "Stickers");
    public string VocabNoneYet => L10n.Text("Vocab.noneYet", "No stickers yet");

    /// <summary>
    /// Adds a sticker to the library and to its group: the group of that role, or for user groups
    /// the one of that name. A missing group is created; with no name the sticker goes to the
    /// imported-files group.
    /// </summary>
    public void AddSticker(StickerItem sticker, string? groupName = null, StickerGroupRole role = StickerGroupRole.User)
    {
        if (!Stickers.Contains(sticker)) Stickers.Add(sticker);
        if (string.IsNullOrWhiteSpace(groupName) && role == StickerGroupRole.User)
            role = StickerGroupRole.ImportedFiles;
        var group = role == StickerGroupRole.User
            ? LibraryGroups.FirstOrDefault(g => g.Role == StickerGroupRole.User && g.Name == groupName)
            : LibraryGroups.FirstOrDefault(g => g.Role == role);
        if (group is null)
        {
            group = new StickerGroupItem
            {
                Role = role,
                Name = string.IsNullOrWhiteSpace(groupName) ? StickerGroupItem.NameForRole(role) : groupName,
            };
            LibraryGroups.Add(group);
        }
        if (!group.Stickers.Contains(sticker)) group.Stickers.Add(sticker);
        NotifyLibraryChanged();
    }

    /// <summary>Stickers of a group; in print mode only those placed visibly on the sheet.</summary>
    public IEnumerable<StickerItem> StickersInGroup(StickerGroupItem group, StickerFilter filter) =>
        filter == StickerFilter.PrintMode
            ? group.Stickers.Where(s => Placements.Any(p => p.Visible && p.StickerId == s.Id))
            : group.Stickers;

    public void NotifyLibraryChanged()
    {
        Notify(nameof(Stickers));
        Notify(nameof(LibraryGroups));
        NotifyLibraryCountsChanged();
    }

    public void NotifyLibraryCountsChanged()
    {
        Notify(nameof(LibraryStickerCount));
        Notify(nameof(LibraryEmptyVisibility));
        Notify(nameof(LibraryContentVisibility));
        Notify(nameof(LibraryCountBadgeVisibility));
    }

    // MARK: - Selection

    private StickerItem? selectedSticker;
    /// <summary>The library sticker picked in the library panel (its thumbnail shows selected).</summary>
    public StickerItem? SelectedSticker
    {
        get => selectedSticker;
        set
        {
            var old = selectedSticker;
            if (!Set(ref selectedSticker, value)) return;
            if (old is not null) old.IsSelected = false;
            if (value is not null) value.IsSelected = true;
            Notify(nameof(ActiveSticker));
        }
    }

    /// <summary>The sticker the inspector edits: the selected placement's, else the library selection.</summary>
    public StickerItem? ActiveSticker =>
        (SelectedPlacement is { } placement ? Stickers.FirstOrDefault(s => s.Id == placement.StickerId) : null)
        ?? SelectedSticker;

    private PlacementItem? selectedPlacement;
    /// <summary>The primary selected placement. Setting it makes it the whole selection.</summary>
    public PlacementItem? SelectedPlacement
    {
        get => selectedPlacement;
        set
        {
            SelectedPlacementIds.Clear();
            if (value is not null) SelectedPlacementIds.Add(value.Id);
            if (!Set(ref selectedPlacement, value)) return;
            Notify(nameof(ActiveSticker));
            Notify(nameof(SelectionCount));
            // The layer list follows the placement; its one layer is selected, as stepping up from the image layer does.
            selectedCutLayer = value?.CutLayers.Count == 1 ? value.CutLayers[0] : null;
            RefreshSelectedCutLayers();
        }
    }

    /// <summary>Every selected placement, the primary one included.</summary>
    public HashSet<Guid> SelectedPlacementIds { get; } = new();

    public int SelectionCount => SelectedPlacementIds.Count;

    public bool IsPlacementSelected(Guid id) => SelectedPlacementIds.Contains(id) || SelectedPlacement?.Id == id;

    /// <summary>
    /// Selects a placement. Additive selection toggles it in the multi-selection; a placement
    /// added becomes the primary one.
    /// </summary>
    public void SelectPlacement(PlacementItem placement, bool additive = false)
    {
        if (!additive)
        {
            SelectedPlacement = placement;
        }
        else if (SelectedPlacementIds.Contains(placement.Id))
        {
            var keep = SelectedPlacementIds.Where(id => id != placement.Id).ToList();
            var primary = ReferenceEquals(selectedPlacement, placement)
                ? Placements.FirstOrDefault(p => keep.Contains(p.Id))
                : selectedPlacement;
            SelectedPlacement = primary;
            foreach (var id in keep) SelectedPlacementIds.Add(id);
        }
        else
        {
            var keep = SelectedPlacementIds.ToList();
            SelectedPlacement = placement;
            foreach (var id in keep) SelectedPlacementIds.Add(id);
        }
        Notify(nameof(SelectionCount));
        NotifyTransformChanged();
    }

    public void ClearPlacementSelection()
    {
        SelectedPlacement = null;
        Notify(nameof(SelectionCount));
    }

    /// <summary>
    /// Adds a placement of the sticker at the centre of the sheet (sizes in DIPs), shrunk to fit
    /// inside the margin, and selects it. Null when the sheet has no room inside the margin.
    /// </summary>
    public PlacementItem? AddPlacement(StickerItem sticker, double sheetWidth, double sheetHeight, double margin)
    {
        double roomWidthMm = DipToMm(sheetWidth - 2 * margin);
        double roomHeightMm = DipToMm(sheetHeight - 2 * margin);
        if (roomWidthMm <= 0 || roomHeightMm <= 0 || sticker.WidthMm <= 0 || sticker.HeightMm <= 0) return null;
        double scale = Math.Min(1, Math.Min(roomWidthMm / sticker.WidthMm, roomHeightMm / sticker.HeightMm));
        var placement = new PlacementItem
        {
            StickerId = sticker.Id,
            Name = sticker.Name,
            FilePath = sticker.FilePath,
            X = sheetWidth / 2,
            Y = sheetHeight / 2,
            WidthMm = sticker.WidthMm * scale,
            HeightMm = sticker.HeightMm * scale,
            SvgPathData = sticker.SvgPathData,
            PerfCut = sticker.CutLayers.Any(l => l.Visible && l.PerfCut),
            MergeSingleOutline = sticker.MergeSingleOutline,
            MergedOutlinePath = sticker.MergedOutlinePath,
            CropRasterToCutLine = sticker.CropRasterToCutLine,
            UnifiedOutline = sticker.UnifiedOutline,
            UnifiedOutlinePath = sticker.UnifiedOutlinePath,
        };
        placement.CutLayers.AddRange(sticker.CutLayers);
        ApplyDefaultPeelTab(placement);
        Placements.Add(placement);
        SelectPlacement(placement);
        return placement;
    }

    /// <summary>Removes every selected placement; the selection moves to the first one left.</summary>
    public void RemoveSelectedPlacement()
    {
        var removed = Placements.Where(p => IsPlacementSelected(p.Id)).ToList();
        foreach (var placement in removed) Placements.Remove(placement);
        SelectedPlacement = Placements.FirstOrDefault();
        NotifyPlacementEdited();
    }

    public void NotifyPlacementEdited()
    {
        MarkDirty();
        Notify(nameof(SelectedPlacement));
        Notify(nameof(HasPrintablePlacements));
    }

    public void NotifyPlacementOrderChanged()
    {
        MarkDirty();
        Notify(nameof(Placements));
    }

    /// <summary>Position, size or rotation of the selection changed (the inspector fields follow).</summary>
    public void NotifyTransformChanged() => Notify(nameof(SelectedPlacement));

    public void NotifyActiveStickerChanged()
    {
        Notify(nameof(ActiveSticker));
        Notify(nameof(SelectedSticker));
    }

    /// <summary>The selected placement's rotation in degrees, as the inspector edits it.</summary>
    public double SelectedRotationDisplay
    {
        get => SelectedPlacement?.RotationDegrees ?? 0;
        set
        {
            if (SelectedPlacement is not { } placement || placement.RotationDegrees == value) return;
            placement.RotationDegrees = value;
            NotifyPlacementEdited();
        }
    }

    /// <summary>The selected placement's centre in inches, as the inspector's X field edits it.</summary>
    public double SelectedPositionXInches
    {
        get => (SelectedPlacement?.X ?? 0) / DipPerInch;
        set
        {
            if (SelectedPlacement is not { } placement || placement.X == value * DipPerInch) return;
            placement.X = value * DipPerInch;
            NotifyPlacementEdited();
        }
    }

    /// <summary>The selected placement's centre in inches, as the inspector's Y field edits it.</summary>
    public double SelectedPositionYInches
    {
        get => (SelectedPlacement?.Y ?? 0) / DipPerInch;
        set
        {
            if (SelectedPlacement is not { } placement || placement.Y == value * DipPerInch) return;
            placement.Y = value * DipPerInch;
            NotifyPlacementEdited();
        }
    }

    /// <summary>
    /// The selected placement's width against its sticker's, in percent, as the inspector's %
    /// field edits it; a new value scales both sides, so the placement keeps its aspect.
    /// </summary>
    public double SelectedScalePercent
    {
        get => SelectedPlacement is { } p && Stickers.FirstOrDefault(s => s.Id == p.StickerId) is { WidthMm: > 0 } sticker
            ? p.WidthMm / sticker.WidthMm * 100
            : 100;
        set
        {
            double current = SelectedScalePercent;
            if (SelectedPlacement is not { } placement || value <= 0 || value == current) return;
            placement.WidthMm *= value / current;
            placement.HeightMm *= value / current;
            NotifyPlacementEdited();
        }
    }

    public bool HasPrintablePlacements => Placements.Any(p => p.Visible);

    /// <summary>The canvas toolbar's count of the stickers on the sheet, shown while there is one.</summary>
    public string PlacementCountLabel => Placements.Count == 1
        ? L10n.Text("Canvas.placementCountOne", "{count} sticker", ("count", Placements.Count))
        : L10n.Text("Canvas.placementCountMany", "{count} stickers", ("count", Placements.Count));

    public Microsoft.UI.Xaml.Visibility SheetHasPlacementsVisibility => VisibleIf(Placements.Count > 0);

    private bool imageLayerSelected;
    public bool ImageLayerSelected { get => imageLayerSelected; set => Set(ref imageLayerSelected, value); }

    private bool layerExplicitlySelected;
    public bool LayerExplicitlySelected { get => layerExplicitlySelected; set => Set(ref layerExplicitlySelected, value); }

    private bool lockAspectRatio = true;
    public bool LockAspectRatio { get => lockAspectRatio; set => Set(ref lockAspectRatio, value); }

    private bool marginPreviewNonEditable;
    public bool MarginPreviewNonEditable { get => marginPreviewNonEditable; set => Set(ref marginPreviewNonEditable, value); }

    /// <summary>
    /// Called before a placement's box is resized: a new aspect ratio stretches the raster with
    /// the box.
    /// </summary>
    public void PrepareRasterStretch(PlacementItem? placement, double newWidthMm, double newHeightMm)
    {
        if (placement is null || placement.WidthMm <= 0 || placement.HeightMm <= 0 || newWidthMm <= 0 || newHeightMm <= 0) return;
        double oldAspect = placement.WidthMm / placement.HeightMm;
        double newAspect = newWidthMm / newHeightMm;
        if (Math.Abs(newAspect - oldAspect) > 1e-6 * oldAspect) placement.RasterStretch = true;
    }

    /// <summary>Puts the selected placement's image back to its identity framing.</summary>
    public void ResetSelectedRasterFraming()
    {
        if (SelectedPlacement is not { } placement) return;
        placement.RasterScale = 1;
        placement.RasterScaleY = 1;
        placement.RasterOffsetX = 0;
        placement.RasterOffsetY = 0;
        placement.RasterRotationDegrees = 0;
        placement.RasterStretch = false;
        NotifyPlacementEdited();
    }

    // MARK: - Sticker styling

    private StickerItem? StyledSticker => SelectedSticker ?? ActiveSticker;

    public string? SelectedStickerBorderAlignment
    {
        get => StyledSticker?.BorderAlignment;
        set
        {
            if (StyledSticker is not { } sticker || value is null || sticker.BorderAlignment == value) return;
            StickerBorderEditing?.Invoke(nameof(SelectedStickerBorderAlignment));
            sticker.BorderAlignment = value;
            StickerStyleChanged();
        }
    }

    public string? SelectedStickerBorderColorHex
    {
        get => StyledSticker?.BorderColorHex;
        set
        {
            if (StyledSticker is not { } sticker || value is null || sticker.BorderColorHex == value) return;
            StickerBorderEditing?.Invoke(nameof(SelectedStickerBorderColorHex));
            sticker.BorderColorHex = value;
            StickerStyleChanged();
        }
    }

    /// <summary>The styled sticker's border width in DIP (as it is drawn), as the inspector's stroke width edits it.</summary>
    public double SelectedStickerBorderPixels
    {
        get => DisplayMetrics.MmToDip(StyledSticker?.BorderWidthMm ?? 0);
        set
        {
            if (StyledSticker is not { } sticker || sticker.BorderWidthMm == DipToMm(value)) return;
            StickerBorderEditing?.Invoke(nameof(SelectedStickerBorderPixels));
            sticker.BorderWidthMm = DipToMm(value);
            StickerStyleChanged();
        }
    }

    public string? SelectedStickerBackgroundFillColorHex
    {
        get => StyledSticker?.BackgroundFillColorHex;
        set
        {
            if (StyledSticker is { } sticker) SetStickerBackgroundFill(sticker, value);
        }
    }

    public void SetStickerBackgroundFill(StickerItem sticker, string? hex)
    {
        if (sticker.BackgroundFillColorHex == hex) return;
        StickerBorderEditing?.Invoke(nameof(SelectedStickerBackgroundFillColorHex));
        sticker.BackgroundFillColorHex = hex;
        StickerStyleChanged();
    }

    private void StickerStyleChanged()
    {
        DocumentModified = true;
        MarkDirty();
        Notify(nameof(SelectedStickerBorderAlignment));
        Notify(nameof(SelectedStickerBorderColorHex));
        Notify(nameof(SelectedStickerBackgroundFillColorHex));
        Notify(nameof(SelectedStickerBorderPixels));
        NotifyActiveStickerChanged();
    }

    private double imageAdjustSaturation = 1, imageAdjustBrightness, imageAdjustContrast = 1, imageAdjustHue;
    public double ImageAdjustSaturation { get => imageAdjustSaturation; set { if (Set(ref imageAdjustSaturation, value)) ImageAdjustPreviewChanged?.Invoke(); } }
    public double ImageAdjustBrightness { get => imageAdjustBrightness; set { if (Set(ref imageAdjustBrightness, value)) ImageAdjustPreviewChanged?.Invoke(); } }
    public double ImageAdjustContrast { get => imageAdjustContrast; set { if (Set(ref imageAdjustContrast, value)) ImageAdjustPreviewChanged?.Invoke(); } }
    public double ImageAdjustHue { get => imageAdjustHue; set { if (Set(ref imageAdjustHue, value)) ImageAdjustPreviewChanged?.Invoke(); } }

    /// <summary>Shows a sticker's stored adjustments without reporting them as a new edit.</summary>
    public void LoadImageAdjustments(double saturation, double brightness, double contrast, double hue)
    {
        Set(ref imageAdjustSaturation, saturation, nameof(ImageAdjustSaturation));
        Set(ref imageAdjustBrightness, brightness, nameof(ImageAdjustBrightness));
        Set(ref imageAdjustContrast, contrast, nameof(ImageAdjustContrast));
        Set(ref imageAdjustHue, hue, nameof(ImageAdjustHue));
    }

    // Hooks the window sets, so edits made through the state can ask or act in the UI.
    public Action? ImageAdjustPreviewChanged { get; set; }
    public Action<Action>? ConfirmKnifePressureChange { get; set; }
    public Action<Action, Action>? ConfirmDieCutChange { get; set; }
    public Action<CutLayerDto, bool>? SetSingleOutline { get; set; }
    public Action<bool>? SetUnifiedOutline { get; set; }
    public Action<CutLayerDto, CutShapeDto>? SetCutLayerShape { get; set; }
    public Action<char, double>? SetEditPathTransform { get; set; }

    // MARK: - Cut layers and path editing

    private CutLayerDto? selectedCutLayer;
    public CutLayerDto? SelectedCutLayer
    {
        get => selectedCutLayer;
        set { if (Set(ref selectedCutLayer, value)) NotifyCutLayerSelection(); }
    }

    /// <summary>The cut layers of the sticker being edited, as the layer list shows them.</summary>
    public ObservableCollection<CutLayerDto> SelectedCutLayers { get; } = new();

    public void RefreshSelectedCutLayers()
    {
        var layers = ActiveSticker?.CutLayers ?? SelectedPlacement?.CutLayers;
        SelectedCutLayers.Clear();
        if (layers is not null)
            foreach (var layer in layers) SelectedCutLayers.Add(layer);
        // The selected layer is kept as the instance now in the list, or dropped when it is gone.
        if (selectedCutLayer is { } current && !SelectedCutLayers.Contains(current))
            SelectedCutLayer = SelectedCutLayers.FirstOrDefault(l => l.Id == current.Id);
        NotifyCutLayerSelection();
    }

    public bool SelectedCutLayerVisible
    {
        get => SelectedCutLayer?.Visible ?? false;
        set
        {
            if (SelectedCutLayer is not { } layer || layer.Visible == value) return;
            layer.Visible = value;
            CutLayerEdited(layer);
        }
    }

    /// <summary>Perforation on, or a kiss cut (neither perforated nor die cut) when off.</summary>
    public bool SelectedCutLayerPerfCut
    {
        get => SelectedCutLayer?.PerfCut ?? false;
        set
        {
            if (SelectedCutLayer is not { } layer) return;
            if (layer.PerfCut == value && !layer.DieCut) return;
            bool wasPerfCut = layer.PerfCut, wasDieCut = layer.DieCut;
            layer.PerfCut = value;
            layer.DieCut = false;
            CutLayerEdited(layer);
            // Perforation cuts harder: the window warns, and its revert puts the previous cut back.
            if (value && ConfirmKnifePressureChange is { } confirm)
                confirm(() =>
                {
                    layer.PerfCut = wasPerfCut;
                    layer.DieCut = wasDieCut;
                    CutLayerEdited(layer);
                });
        }
    }

    /// <summary>A die cut goes through the window's confirmation when one is set.</summary>
    public bool SelectedCutLayerDieCut
    {
        get => SelectedCutLayer?.DieCut ?? false;
        set
        {
            if (SelectedCutLayer is not { } layer || layer.DieCut == value) return;
            void Accept()
            {
                layer.DieCut = value;
                if (value) layer.PerfCut = false;
                CutLayerEdited(layer);
            }
            if (value && ConfirmDieCutChange is { } confirm)
                confirm(Accept, NotifyCutLayerSelection);
            else
                Accept();
        }
    }

    /// <summary>The selected layer's own cut margin, or the sheet's when it has none.</summary>
    public double SelectedCutLayerMarginMm
    {
        get => SelectedCutLayer?.CutMarginMM ?? CutMarginMm;
        set
        {
            if (SelectedCutLayer is not { } layer || layer.CutMarginMM == value) return;
            layer.CutMarginMM = value;
            CutLayerEdited(layer);
        }
    }

    public double SelectedCutLayerCornerRadiusMm
    {
        get => SelectedCutLayer?.CornerRadiusMM ?? 0;
        set
        {
            if (SelectedCutLayer is not { } layer || layer.CornerRadiusMM == value) return;
            layer.CornerRadiusMM = value;
            CutLayerEdited(layer);
        }
    }

    /// <summary>The inspector's peel-tab switch: turns the selected placement's tab on (default tab) or off.</summary>
    public bool SelectedPeelTabEnabled
    {
        get => SelectedPlacement?.PeelTabEnabled ?? false;
        set
        {
            if (SelectedPlacement is not { } placement || placement.PeelTabEnabled == value) return;
            placement.PeelTabEnabled = value;
            if (value) placement.PeelTab ??= new PeelTabDto();
            NotifyPlacementEdited();
        }
    }

    private void CutLayerEdited(CutLayerDto layer)
    {
        layer.NotifyDisplayChanged();
        DocumentModified = true;
        MarkDirty();
        NotifyCutLayerSelection();
    }

    public void NotifyCutLayerSelection()
    {
        Notify(nameof(SelectedCutLayer));
        Notify(nameof(SelectedCutLayers));
        Notify(nameof(SelectedCutLayerVisible));
        Notify(nameof(SelectedCutLayerPerfCut));
        Notify(nameof(SelectedCutLayerDieCut));
        Notify(nameof(SelectedCutLayerMarginMm));
        Notify(nameof(SelectedCutLayerCornerRadiusMm));
        Notify(nameof(SelectedPeelTabEnabled));
    }

    public void NotifySingleOutlineChanged()
    {
        Notify(nameof(SelectedCutLayers));
        Notify(nameof(ActiveSticker));
    }

    private CutPathNodeItem? selectedCutPathNode;
    public CutPathNodeItem? SelectedCutPathNode { get => selectedCutPathNode; set => Set(ref selectedCutPathNode, value); }

    public ObservableCollection<CutPathNodeItem> SelectedCutPathNodes { get; } = new();

    public void NotifyCutPathNodeSelection()
    {
        Notify(nameof(SelectedCutPathNode));
        Notify(nameof(SelectedCutPathNodes));
    }

    private bool isPathEditing;
    public bool IsPathEditing { get => isPathEditing; private set => Set(ref isPathEditing, value); }

    private Guid? pathEditPlacementId;
    public Guid? PathEditPlacementId { get => pathEditPlacementId; private set => Set(ref pathEditPlacementId, value); }

    private bool isDrawingNewSubpath;
    public bool IsDrawingNewSubpath { get => isDrawingNewSubpath; set => Set(ref isDrawingNewSubpath, value); }

    /// <summary>Starts editing the cut path of a sticker on one of its placements.</summary>
    public void BeginPathEditing(Guid stickerId, Guid placementId)
    {
        if (!ReferenceEquals(SelectedPlacement, Placements.FirstOrDefault(p => p.Id == placementId)) &&
            Placements.FirstOrDefault(p => p.Id == placementId) is { } placement)
            SelectedPlacement = placement;
        if (SelectedSticker?.Id != stickerId && Stickers.FirstOrDefault(s => s.Id == stickerId) is { } sticker)
            SelectedSticker = sticker;
        PathEditPlacementId = placementId;
        IsPathEditing = true;
    }

    public void EndPathEditing()
    {
        IsPathEditing = false;
        IsDrawingNewSubpath = false;
        PathEditPlacementId = null;
        SelectedCutPathNode = null;
        SelectedCutPathNodes.Clear();
        NotifyCutPathNodeSelection();
    }

    // MARK: - Peel tabs

    /// <summary>
    /// The cut layer a placement's peel tab sits on: the linked layer, else the first layer that
    /// can take a tab (visible, perforated, not die cut, one contour).
    /// </summary>
    public static Guid? PeelTabTargetLayerId(PlacementItem placement) =>
        placement.PeelTabLayerId
        ?? placement.CutLayers.FirstOrDefault(l => l.Visible && l.PerfCut && !l.DieCut && l.EffectiveSubpathCount == 1)?.Id;

    /// <summary>A new placement gets a peel tab when that default is on and a layer can take one.</summary>
    public static void ApplyDefaultPeelTab(PlacementItem placement)
    {
        if (!AppPreferences.DefaultPeelTabEnabled) return;
        var layer = placement.CutLayers.FirstOrDefault(l => l.Visible && l.PerfCut && !l.DieCut && l.EffectiveSubpathCount == 1);
        if (layer is null) return;
        placement.PeelTabEnabled = true;
        placement.PeelTab ??= new PeelTabDto();
        placement.PeelTabLayerId = layer.Id;
    }

    /// <summary>A peel tab linked to a deleted layer is switched off.</summary>
    public void ClearPeelTabsOwnedByDeletedLayer(Guid layerId)
    {
        foreach (var placement in Placements.Where(p => p.PeelTabLayerId == layerId))
        {
            placement.PeelTabEnabled = false;
            placement.PeelTabLayerId = null;
        }
        NotifyPlacementEdited();
    }

    // MARK: - Sheet, media and cut settings (saved with the document)

    private int mediaIndex;
    /// <summary>0: 4 x 7 in print and cut, 1: 4 x 6 in print only, 2: custom media.</summary>
    public int MediaIndex
    {
        get => mediaIndex;
        set { if (SetDocument(ref mediaIndex, value)) SheetSizeChanged(); }
    }

    private bool printOnly;
    public bool PrintOnly
    {
        get => printOnly;
        set
        {
            if (!SetDocument(ref printOnly, value)) return;
            Notify(nameof(EffectiveShowCutOverlays));
            Notify(nameof(CutControlsVisibility));
        }
    }

    /// <summary>Print-only sheets have no cut, so the cut preview toggle is hidden for them.</summary>
    public Microsoft.UI.Xaml.Visibility CutControlsVisibility => VisibleIf(!PrintOnly);

    private Guid? customMediaTypeId;
    public Guid? CustomMediaTypeId { get => customMediaTypeId; set { if (SetDocument(ref customMediaTypeId, value)) Notify(nameof(ResolvedCutPressure)); } }

    private double customWidthInches = 4;
    public double CustomWidthInches { get => customWidthInches; set { if (SetDocument(ref customWidthInches, value)) SheetSizeChanged(); } }

    private double customHeightInches = 7;
    public double CustomHeightInches { get => customHeightInches; set { if (SetDocument(ref customHeightInches, value)) SheetSizeChanged(); } }

    private bool customSupportsCut = true;
    public bool CustomSupportsCut { get => customSupportsCut; set => SetDocument(ref customSupportsCut, value); }

    /// <summary>The length of the custom media, in millimetres.</summary>
    public double CustomMediaLengthMm => CustomHeightInches * MmPerInch;

    public double SheetWidthInches => MediaIndex == 2 ? CustomWidthInches : 4;
    public double SheetHeightInches => MediaIndex switch { 1 => 6, 2 => CustomHeightInches, _ => 7 };
    public double SheetWidthMm => SheetWidthInches * MmPerInch;
    public double SheetLengthMm => SheetHeightInches * MmPerInch;

    private void SheetSizeChanged()
    {
        Notify(nameof(CustomMediaLengthMm));
        Notify(nameof(SheetWidthInches));
        Notify(nameof(SheetHeightInches));
        Notify(nameof(SheetWidthMm));
        Notify(nameof(SheetLengthMm));
        Notify(nameof(ResolvedDimensionUnit));
        Notify(nameof(ResolvedCutPressure));
        Notify(nameof(SelectedMediaOption));
    }

    private bool canvasLandscape;
    public bool CanvasLandscape { get => canvasLandscape; set => SetDocument(ref canvasLandscape, value); }

    private double cutMarginMm = 1.5;
    public double CutMarginMm { get => cutMarginMm; set => SetDocument(ref cutMarginMm, value); }

    private double stickerGapMm = 2.0;
    public double StickerGapMm { get => stickerGapMm; set => SetDocument(ref stickerGapMm, value); }

    private double safetyMarginMm = 0.8;
    public double SafetyMarginMm { get => safetyMarginMm; set => SetDocument(ref safetyMarginMm, value); }

    private double packMaxStickerSizeMm = 45;
    public double PackMaxStickerSizeMm { get => packMaxStickerSizeMm; set => SetDocument(ref packMaxStickerSizeMm, value); }

    /// <summary>The pack size limit in inches, as the inspector edits it.</summary>
    public double PackMaxStickerInches
    {
        get => PackMaxStickerSizeMm / MmPerInch;
        set => PackMaxStickerSizeMm = value * MmPerInch;
    }

    private bool packAllowsRotation = true;
    public bool PackAllowsRotation { get => packAllowsRotation; set => SetDocument(ref packAllowsRotation, value); }

    private bool overcutExteriorCorners;
    public bool OvercutExteriorCorners { get => overcutExteriorCorners; set => SetDocument(ref overcutExteriorCorners, value); }

    private double overcutExtensionMm = 0.8;
    public double OvercutExtensionMm { get => overcutExtensionMm; set => SetDocument(ref overcutExtensionMm, value); }

    private bool preferTopDownPerfCutting = true;
    public bool PreferTopDownPerfCutting { get => preferTopDownPerfCutting; set => SetDocument(ref preferTopDownPerfCutting, value); }

    private bool perfCutEnabled;
    public bool PerfCutEnabled { get => perfCutEnabled; set => SetDocument(ref perfCutEnabled, value); }

    private double perfDashLengthMm = 8.0;
    public double PerfDashLengthMm { get => perfDashLengthMm; set => SetDocument(ref perfDashLengthMm, value); }

    private double perfDashSpacingMm = 0.05;
    public double PerfDashSpacingMm { get => perfDashSpacingMm; set => SetDocument(ref perfDashSpacingMm, value); }

    private string sheetBackgroundColor = "#FFFFFF";
    public string SheetBackgroundColor { get => sheetBackgroundColor; set => SetDocument(ref sheetBackgroundColor, value); }

    private string? sheetBackgroundImagePath;
    public string? SheetBackgroundImagePath { get => sheetBackgroundImagePath; set => SetDocument(ref sheetBackgroundImagePath, value); }

    private bool backgroundUsesGlobalDefault = true;
    public bool BackgroundUsesGlobalDefault { get => backgroundUsesGlobalDefault; set => SetDocument(ref backgroundUsesGlobalDefault, value); }

    private string? backgroundBakedFallbackPath;
    /// <summary>A document's own background kept aside while it shows the global default.</summary>
    public string? BackgroundBakedFallbackPath { get => backgroundBakedFallbackPath; set => Set(ref backgroundBakedFallbackPath, value); }

    private string? defaultBackgroundPath;
    /// <summary>The global default background (from the background library).</summary>
    public string? DefaultBackgroundPath { get => defaultBackgroundPath; set => Set(ref defaultBackgroundPath, value); }

    /// <summary>Built-in media and the custom media types, as the media picker lists them.</summary>
    public ObservableCollection<MediaOptionItem> MediaOptions { get; } = new();

    public void RefreshMediaOptions()
    {
        MediaOptions.Clear();
        MediaOptions.Add(new MediaOptionItem
        {
            Name = $"{UnitDisplay.DimensionsText(4, 7, DisplayUnitsPreference)} {L10n.Text("Print.cut", "Cut")}",
            BuiltInIndex = 0,
        });
        MediaOptions.Add(new MediaOptionItem
        {
            Name = $"{UnitDisplay.DimensionsText(4, 6, DisplayUnitsPreference)} {L10n.Text("Settings.printOnly", "Print only")}",
            BuiltInIndex = 1,
        });
        foreach (var custom in CustomMediaTypes)
            MediaOptions.Add(new MediaOptionItem { Name = custom.Name, Custom = custom });
        Notify(nameof(SelectedMediaOption));
    }

    /// <summary>The media picker's entry for the current media; choosing one applies it.</summary>
    public MediaOptionItem? SelectedMediaOption
    {
        get => MediaIndex == 2
            ? MediaOptions.FirstOrDefault(o => o.Custom is { } c && c.Id == CustomMediaTypeId)
            : MediaOptions.FirstOrDefault(o => o.BuiltInIndex == MediaIndex);
        set
        {
            if (value?.Custom is { } custom)
            {
                CustomMediaTypeId = custom.Id;
                CustomWidthInches = custom.WidthInches;
                CustomHeightInches = custom.HeightInches;
                CustomSupportsCut = custom.SupportsCut;
                MediaIndex = 2;
            }
            else if (value?.BuiltInIndex is int index)
            {
                MediaIndex = index;
            }
            Notify();
        }
    }

    /// <summary>Kiss and perforation pressures for the preferred printer and the current media.</summary>
    public (double Kiss, double Perf) ResolvedCutPressure =>
        AppPreferences.ResolvedPressure(
            PreferredPrinterId,
            MediaIndex == 2 ? CustomMediaTypes.FirstOrDefault(m => m.Id == CustomMediaTypeId) : null);

    // MARK: - View

    public DisplayUnits DisplayUnitsPreference
    {
        get => UnitDisplay.Parse(AppPreferences.DisplayUnits);
        set
        {
            if (value == DisplayUnitsPreference) return;
            AppPreferences.DisplayUnits = UnitDisplay.Serialize(value);
            Notify();
            Notify(nameof(ResolvedDimensionUnit));
        }
    }

    /// <summary>The one unit the document's dimensions show in.</summary>
    public DimensionUnit ResolvedDimensionUnit =>
        UnitDisplay.DocumentUnit(SheetWidthInches, SheetHeightInches, DisplayUnitsPreference);

    private bool showCutOverlays = true;
    public bool ShowCutOverlays { get => showCutOverlays; set { if (Set(ref showCutOverlays, value)) Notify(nameof(EffectiveShowCutOverlays)); } }

    /// <summary>Print-only sheets have no cut, so no cut overlay is drawn for them.</summary>
    public bool EffectiveShowCutOverlays => ShowCutOverlays && !PrintOnly;

    private bool showSheetBackground = true;
    public bool ShowSheetBackground { get => showSheetBackground; set => Set(ref showSheetBackground, value); }

    private bool showPrintColors;
    public bool ShowPrintColors { get => showPrintColors; set => Set(ref showPrintColors, value); }

    public bool ShowRulers
    {
        get => AppPreferences.ShowRulers;
        set
        {
            if (value == AppPreferences.ShowRulers) return;
            AppPreferences.ShowRulers = value;
            Notify();
        }
    }

    public bool SnapEnabled
    {
        get => AppPreferences.SnapEnabled;
        set
        {
            if (value == AppPreferences.SnapEnabled) return;
            AppPreferences.SnapEnabled = value;
            Notify();
        }
    }

    private bool isPacking;
    public bool IsPacking { get => isPacking; set => Set(ref isPacking, value); }

    private string packActionLabel = L10n.Text("Toolbar.autoPack", "Auto Pack");
    public string PackActionLabel { get => packActionLabel; set => Set(ref packActionLabel, value); }

    // MARK: - Import progress

    private bool isImportInProgress;
    public bool IsImportInProgress { get => isImportInProgress; set { if (Set(ref isImportInProgress, value)) Notify(nameof(ScanningVisibility)); } }

    /// <summary>The library panel's spinner while a folder import runs.</summary>
    public Microsoft.UI.Xaml.Visibility ScanningVisibility => VisibleIf(IsImportInProgress);

    private bool isLibraryOperationInProgress;
    public bool IsLibraryOperationInProgress { get => isLibraryOperationInProgress; set => Set(ref isLibraryOperationInProgress, value); }

    private bool isPostBuildInProgress;
    public bool IsPostBuildInProgress { get => isPostBuildInProgress; set => Set(ref isPostBuildInProgress, value); }

    private string importCurrentItem = "";
    public string ImportCurrentItem { get => importCurrentItem; set => Set(ref importCurrentItem, value); }

    private double importProgress;
    /// <summary>Percent of the files of the running import that are done.</summary>
    public double ImportProgress { get => importProgress; set => Set(ref importProgress, value); }

    private readonly List<string> importWarnings = new();
    /// <summary>Files an import could not read, with the reason.</summary>
    public IReadOnlyList<string> ImportWarnings => importWarnings;

    public void AddImportWarning(string warning)
    {
        importWarnings.Add(warning);
        Notify(nameof(ImportWarnings));
    }

    // MARK: - Printer

    private string preferredPrinterId = AppPreferences.PreferredPrinterId;
    /// <summary>The last picked printer, remembered for the next launch.</summary>
    public string PreferredPrinterId
    {
        get => preferredPrinterId;
        set
        {
            if (!Set(ref preferredPrinterId, value ?? "")) return;
            AppPreferences.PreferredPrinterId = preferredPrinterId;
            Notify(nameof(ResolvedCutPressure));
        }
    }

    /// <summary>Per-printer knife pressures as the settings edit them; a change re-resolves the job's pressure.</summary>
    public PrinterPressureStore PrinterPressureStore => printerPressureStore ??= new(() => Notify(nameof(ResolvedCutPressure)));
    private PrinterPressureStore? printerPressureStore;

    private string preferredPrinterName = "";
    public string PreferredPrinterName { get => preferredPrinterName; set => Set(ref preferredPrinterName, value); }

    private int availablePrinterCount;
    public int AvailablePrinterCount { get => availablePrinterCount; set => Set(ref availablePrinterCount, value); }

    private string deviceStatus = L10n.Text("Device.noPrinter", "No printer");
    public string DeviceStatus { get => deviceStatus; set => Set(ref deviceStatus, value); }

    private string printerDiagnostics = "";
    public string PrinterDiagnostics { get => printerDiagnostics; set => Set(ref printerDiagnostics, value); }

    private DiagnosticsSnapshot? printerDiagnosticsSnapshot;
    public DiagnosticsSnapshot? PrinterDiagnosticsSnapshot { get => printerDiagnosticsSnapshot; set => Set(ref printerDiagnosticsSnapshot, value); }

    // MARK: - Licence

    private bool licenseAllowsPrinting;
    /// <summary>Whether the licence lets a print start, as of the last refresh.</summary>
    public bool LicenseAllowsPrinting { get => licenseAllowsPrinting; private set => Set(ref licenseAllowsPrinting, value); }

    private string licenseStatus = "";
    /// <summary>The licence status the core reports (trial, active, expired …), as of the last refresh.</summary>
    public string LicenseStatus { get => licenseStatus; private set => Set(ref licenseStatus, value); }

    private int trialDaysRemaining, freePrintsRemaining;

    /// <summary>
    /// The inspector's licence banner: the trial days left, else today's free prints left, or that
    /// the licence is no longer in force; empty (and the banner hidden) for a licence in force.
    /// </summary>
    public string LicenseBannerMessage => LicenseStatus switch
    {
        "trial" when trialDaysRemaining > 0 => L10n.Text("License.bannerTrialDays",
            "Trial: {days} days of unlimited printing left", ("days", trialDaysRemaining)),
        "trial" => L10n.Text("License.bannerDailyPrints",
            "{prints} of {limit} free prints left today", ("prints", freePrintsRemaining), ("limit", NativeCore.ManagedLicense.DailyPrintLimit)),
        "expired" or "renewalRequired" or "revoked" => L10n.Text("License.expiredSubtitle",
            "Your license is no longer active. Re-enter your key to restore access."),
        _ => "",
    };

    public Microsoft.UI.Xaml.Visibility LicenseBannerVisibility => VisibleIf(LicenseBannerMessage.Length > 0);

    /// <summary>Reads the licence status and the printing allowance from the core again.</summary>
    public void RefreshLicenseStatus()
    {
        string status = "";
        trialDaysRemaining = freePrintsRemaining = 0;
        if (NativeCore.Core.TryLicenseStatus() is { } json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("status", out var value) && value.ValueKind == JsonValueKind.String)
                    status = value.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("daysRemaining", out var days) && days.ValueKind == JsonValueKind.Number && days.TryGetInt32(out var d)) trialDaysRemaining = d;
                if (doc.RootElement.TryGetProperty("printsRemaining", out var prints) && prints.ValueKind == JsonValueKind.Number && prints.TryGetInt32(out var n)) freePrintsRemaining = n;
            }
            catch (JsonException) { }
        }
        LicenseStatus = status;
        LicenseAllowsPrinting = NativeCore.Core.TryAllowsPrinting();
        Notify(nameof(LicenseBannerMessage));
        Notify(nameof(LicenseBannerVisibility));
    }

    // MARK: - Print queue

    /// <summary>Every job of this run and the restored ones, oldest first.</summary>
    public ObservableCollection<PrintQueueItem> PrintQueue { get; } = new();

    private int printCopies = 1;
    public int PrintCopies { get => printCopies; set => Set(ref printCopies, value); }

    private bool printQueueExpanded;
    /// <summary>Whether the inspector lists the whole queue or only its latest jobs.</summary>
    public bool PrintQueueExpanded { get => printQueueExpanded; private set => Set(ref printQueueExpanded, value); }

    public void TogglePrintQueueExpanded() => PrintQueueExpanded = !PrintQueueExpanded;

    /// <summary>
    /// Queues a job of the open document for a printer; its payload is captured and set on it
    /// afterwards.
    /// </summary>
    public PrintQueueItem BeginPrintJob(PrintTarget target)
    {
        var job = new PrintQueueItem(target, Math.Max(1, PrintCopies), Array.Empty<byte>(), null, MediaIndex,
            CustomWidthInches, CustomHeightInches, CustomSupportsCut,
            DocumentDisplayName, Placements.Count(p => p.Visible));
        PrintQueue.Add(job);
        return job;
    }

    /// <summary>Queues a job whose sheet was already captured (bulk printing).</summary>
    public PrintQueueItem EnqueueCapturedPrintJob(PrintTarget target, int copies, byte[] jpgBytes, byte[]? pltBytes,
        int mediaIndex, double customWidthInches, double customHeightInches, bool customSupportsCut,
        string documentName, int stickerCount)
    {
        var job = new PrintQueueItem(target, copies, jpgBytes, pltBytes, mediaIndex,
            customWidthInches, customHeightInches, customSupportsCut, documentName, stickerCount);
        PrintQueue.Add(job);
        return job;
    }

    /// <summary>A new queued job with the payload and settings of a finished one.</summary>
    public PrintQueueItem ReprintJob(PrintQueueItem source, bool show)
    {
        var job = new PrintQueueItem(source.Target, source.Copies, source.JpgBytes, source.PltBytes, source.MediaIndex,
            source.CustomWidthInches, source.CustomHeightInches, source.CustomSupportsCut,
            source.DocumentName, source.StickerCount)
        {
            DebugCutSvg = source.DebugCutSvg,
            DebugSettingsJson = source.DebugSettingsJson,
            DebugKissPressure = source.DebugKissPressure,
            DebugPerfPressure = source.DebugPerfPressure,
        };
        PrintQueue.Add(job);
        SavePrintJob(job);
        if (show) ShowPrintJob(job);
        return job;
    }

    /// <summary>Jobs read back from the queue store at start-up.</summary>
    public void AddRestoredPrintJobs(List<PrintQueueItem> jobs)
    {
        foreach (var job in jobs)
            if (PrintQueue.All(existing => existing.Id != job.Id)) PrintQueue.Add(job);
    }

    /// <summary>Writes the job's metadata to the queue store.</summary>
    public void SavePrintJob(PrintQueueItem job)
    {
        if (!PrintQueue.Contains(job)) PrintQueue.Add(job);
        PrintQueueStore.Save(job);
    }

    /// <summary>A status report from the printer: phase, progress (0..1) when known, and message.</summary>
    public void UpdatePrintJob(PrintQueueItem job, string phase, double? progress, string message)
    {
        job.Phase = phase;
        if (progress is double value) job.Progress = value;
        job.StatusText = message;
        var entry = job.AppendStatusLog(phase, progress, message);
        PrintQueueStore.Save(job);
        if (ReferenceEquals(VisiblePrintJob, job))
        {
            if (entry is not null) JobLogEvents.Add(entry);
            SyncVisibleJob();
        }
    }

    public void AppendPrintJobLog(PrintQueueItem job, string message)
    {
        var entry = job.AppendLog(message);
        if (ReferenceEquals(VisiblePrintJob, job)) JobLogEvents.Add(entry);
    }

    /// <summary>
    /// Ends a job as "Done", "Error" or "Canceled" with a message, saves it and writes it to the
    /// print history.
    /// </summary>
    public void FinishPrintJob(PrintQueueItem job, string status, string message)
    {
        job.Status = status;
        job.Phase = status.ToLowerInvariant();
        if (status is "Done" or "Error") job.Progress = 1;
        job.StatusText = message;
        var entry = job.AppendLog(message, status switch { "Done" => "ok", "Error" => "error", _ => "warn" });
        PrintQueueStore.Save(job);
        PrintHistoryLog.Record(job);
        if (ReferenceEquals(VisiblePrintJob, job))
        {
            JobLogEvents.Add(entry);
            SyncVisibleJob();
        }
    }

    /// <summary>Takes a job off the queue and out of the queue store.</summary>
    public void RemovePrintJob(PrintQueueItem job)
    {
        PrintQueue.Remove(job);
        PrintQueueStore.Remove(job.Id);
        if (ReferenceEquals(VisiblePrintJob, job))
        {
            VisiblePrintJob = null;
            JobLogEvents.Clear();
            SyncVisibleJob();
        }
    }

    public void ClearFinishedPrintJobs()
    {
        foreach (var job in PrintQueue.Where(job => !job.IsActive).ToList())
            RemovePrintJob(job);
    }

    private PrintQueueItem? visiblePrintJob;
    /// <summary>The job the progress view shows.</summary>
    public PrintQueueItem? VisiblePrintJob { get => visiblePrintJob; private set => Set(ref visiblePrintJob, value); }

    /// <summary>Opens the progress view on a job, with its log.</summary>
    public void ShowPrintJob(PrintQueueItem job)
    {
        VisiblePrintJob = job;
        JobLogEvents.Clear();
        foreach (var entry in job.Log) JobLogEvents.Add(entry);
        SyncVisibleJob();
        ShowProgress = true;
    }

    private void SyncVisibleJob()
    {
        JobPhase = VisiblePrintJob?.Phase ?? "";
        JobStatus = VisiblePrintJob?.StatusText ?? "";
        JobProgress = VisiblePrintJob?.Progress ?? 0;
        Notify(nameof(JobStatusDisplay));
        Notify(nameof(ProgressActiveVisibility));
        Notify(nameof(ProgressDoneVisibility));
        Notify(nameof(CompletionMessage));
        Notify(nameof(CompletionDetail));
    }

    /// <summary>The progress view shows the running view while its job is queued or running, the done view once it ended.</summary>
    private bool VisibleJobEnded => VisiblePrintJob is { IsActive: false };
    public Microsoft.UI.Xaml.Visibility ProgressActiveVisibility => VisibleIf(!VisibleJobEnded);
    public Microsoft.UI.Xaml.Visibility ProgressDoneVisibility => VisibleIf(VisibleJobEnded);

    /// <summary>The done view's heading, by how the shown job ended.</summary>
    public string CompletionMessage => VisiblePrintJob?.Status switch
    {
        "Done" => L10n.Text("Progress.printComplete", "Print complete"),
        "Error" => L10n.Text("Progress.printFailed", "Print failed"),
        "Canceled" => L10n.Text("Progress.printJobCanceled", "Print job canceled"),
        _ => "",
    };

    /// <summary>A finished job's summary (document, copies, printer); else the job's last message (the error).</summary>
    public string CompletionDetail => VisiblePrintJob is { } job
        ? (job.Status == "Done" ? job.HelpText : job.StatusText)
        : "";

    /// <summary>The running view's status line: the shown job's own message.</summary>
    public string JobStatusDisplay => VisiblePrintJob?.StatusText ?? "";

    public string JobPercentText => $"{(int)Math.Round(JobProgress * 100)}%";

    /// <summary>The running view's large phase word, for the phases the printer reports (the phase track's steps).</summary>
    public string JobPhaseHero => (JobPhase ?? "").ToLowerInvariant() switch
    {
        "prepare" => L10n.Text("Progress.heroPrepare", "PREPARING"),
        "upload" => L10n.Text("Progress.heroUpload", "UPLOADING"),
        "print" => L10n.Text("Progress.heroPrint", "PRINTING"),
        "cut" => L10n.Text("Progress.heroCut", "CUTTING"),
        "action" => L10n.Text("Progress.heroAction", "ACTION REQUIRED"),
        "done" => L10n.Text("Progress.heroDone", "DONE"),
        "error" => L10n.Text("Progress.heroError", "ERROR"),
        "canceled" => L10n.Text("Progress.heroCanceled", "CANCELED"),
        _ => L10n.Text("Progress.heroQueued", "QUEUED"),
    };

    /// <summary>The hero's accent colour, in the job log's tag colours (ok, warn, error, info). A new brush is created on each read.</summary>
    public Microsoft.UI.Xaml.Media.Brush JobHeroAccentBrush => new Microsoft.UI.Xaml.Media.SolidColorBrush((JobPhase ?? "").ToLowerInvariant() switch
    {
        "done" => Windows.UI.Color.FromArgb(0xFF, 0x00, 0xE5, 0xFF),
        "action" => Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9F, 0x0A),
        "error" => Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x00, 0x40),
        _ => Windows.UI.Color.FromArgb(0xFF, 0xF6, 0x00, 0xC3),
    });

    public ObservableCollection<JobLogEvent> JobLogEvents { get; } = new();

    /// <summary>The shown job's log as exported: one line per entry.</summary>
    public string JobLogText => string.Join(Environment.NewLine, JobLogEvents.Select(e => e.ExportLine));

    private string jobPhase = "";
    public string JobPhase
    {
        get => jobPhase;
        private set
        {
            if (!Set(ref jobPhase, value)) return;
            Notify(nameof(JobPhaseHero));
            Notify(nameof(JobHeroAccentBrush));
        }
    }

    private string jobStatus = "";
    /// <summary>The status line: the shown job's message, or the result of the last action.</summary>
    public string JobStatus { get => jobStatus; set => Set(ref jobStatus, value); }

    private double jobProgress;
    public double JobProgress { get => jobProgress; private set { if (Set(ref jobProgress, value)) Notify(nameof(JobPercentText)); } }

    private bool showProgress;
    public bool ShowProgress { get => showProgress; set { if (Set(ref showProgress, value)) Notify(nameof(ProgressVisibility)); } }

    public Microsoft.UI.Xaml.Visibility ProgressVisibility => VisibleIf(ShowProgress);

    private bool showQueue;
    public bool ShowQueue { get => showQueue; set => Set(ref showQueue, value); }

    // MARK: - Helpers

    private const double MmPerInch = 25.4;
    private const double DipPerInch = 96.0;

    private static double DipToMm(double dip) => dip / DipPerInch * MmPerInch;

    private static Microsoft.UI.Xaml.Visibility VisibleIf(bool shown) =>
        shown ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(propertyName);
        return true;
    }

    /// <summary>A change to what the document saves marks it dirty.</summary>
    private bool SetDocument<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!Set(ref field, value, propertyName)) return false;
        MarkDirty();
        return true;
    }

    private void Notify([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>Which stickers of a group <see cref="AppState.StickersInGroup"/> gives.</summary>
public enum StickerFilter
{
    PrintMode,
}
