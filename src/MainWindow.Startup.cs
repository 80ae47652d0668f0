/*
 * Sets up the main window and keeps its chrome, preferences and shared AppState in step. The
 * constructor binds the XAML parts, restores the saved window bounds, wires the key handlers, the
 * device manager and the print queue, and subscribes to AppState. Each State change persists
 * preferences, clears cut-path caches where needed and redraws the placements. Window size and
 * position are saved through a 500 ms restartable timer, and nothing is recorded while
 * _restoringWindowPlacement is set. The class also holds per-window caches and pointer state, and
 * rotation helpers that map points between a placement's local frame and document space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;
using BriroLia.Models;
namespace BriroLia;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window, Microsoft.UI.Xaml.Markup.IComponentConnector {
    // Rotates a document-space point back into the placement's unrotated local frame.
    private static Windows.Foundation.Point PlacementPointToLocal(BriroLia.Models.PlacementItem placement, Windows.Foundation.Point point)
    {
        // Negating the angle makes this the inverse of PlacementPointToWorld, and both rotate
        // about (placement.X, placement.Y). Example: at 90° with X=Y=10, the point (20,10) gives
        // dx=10, dy=0, cos 0 and sin −1, so (10,0).
        var angle = -placement.RotationDegrees * Math.PI / 180.0;
        var dx = point.X - placement.X;
        var dy = point.Y - placement.Y;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new Windows.Foundation.Point(placement.X + dx * c - dy * s, placement.Y + dx * s + dy * c);
    }

    /// <summary>
    /// Rotates by RotationDegrees about (placement.X, placement.Y). Example: at 90° with X=Y=10,
    /// the local point (10,0) gives dx=0, dy=−10, cos 0 and sin 1, so (20,10), which undoes
    /// PlacementPointToLocal.
    /// </summary>
    private static Windows.Foundation.Point PlacementPointToWorld(BriroLia.Models.PlacementItem placement, Windows.Foundation.Point point)
    {
        var angle = placement.RotationDegrees * Math.PI / 180.0;
        var dx = point.X - placement.X;
        var dy = point.Y - placement.Y;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new Windows.Foundation.Point(placement.X + dx * c - dy * s, placement.Y + dx * s + dy * c);
    }

    /// <summary>
    /// Applies the same rotation with no pivot and no translation, so it suits offsets and
    /// directions rather than positions; at 90° the vector (1,0) becomes (0,1).
    /// </summary>
    private static Windows.Foundation.Point PlacementVectorToWorld(BriroLia.Models.PlacementItem placement, double x, double y)
    {
        var angle = placement.RotationDegrees * Math.PI / 180.0;
        var c = Math.Cos(angle);
        var s = Math.Sin(angle);
        return new Windows.Foundation.Point(x * c - y * s, x * s + y * c);
    }

    /// <summary>
    /// Takes the pointer position relative to CanvasHost and converts it to document space through
    /// ScreenToWorld.
    /// </summary>
    private Windows.Foundation.Point WorldPoint(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        return ScreenToWorld(e.GetCurrentPoint(CanvasHost).Position);
    }

    private readonly Dictionary<string, Microsoft.Graphics.Canvas.CanvasBitmap> _printColorBitmaps = new();
    private readonly Dictionary<string, Microsoft.Graphics.Canvas.CanvasBitmap> _canvasBitmaps = new();
    private readonly Dictionary<string, Microsoft.Graphics.Canvas.Svg.CanvasSvgDocument> _canvasSvgDocuments = new();
    private readonly Dictionary<string, Windows.Foundation.Size> _canvasSvgSizes = new();
    private readonly HashSet<string> _canvasBitmapsLoading = new();
    // Local cut geometries are reused by the same preview/knife paths; one cache avoids
    // reparsing a contour on every redraw.
    private readonly Dictionary<string, Microsoft.Graphics.Canvas.Geometry.CanvasGeometry> _cutGeometryLocalCache = new();
    private readonly Dictionary<Guid, (string Key, Microsoft.Graphics.Canvas.Geometry.CanvasGeometry Geometry)> _cropGeometryCache = new();
    readonly System.Diagnostics.Stopwatch _dotGridClock = new System.Diagnostics.Stopwatch();
    private readonly Dictionary<Guid, (string Key, PeelInfo? Info)> _peelInfoCache = new();
    private readonly Dictionary<System.Guid, (string Fingerprint, string Key, BriroLia.NativeCore.ArtworkBorderCore.Halo Halo)> _artworkHaloCache = new();
    private readonly Dictionary<System.Guid, (string Key, System.DateTime Since)> _pendingArtworkHaloKeys = new();
    /// <summary>
    /// Holds selected path nodes as (subpath index, node index) pairs; as a set, it keeps each node
    /// at most once.
    /// </summary>
    private readonly HashSet<(int Subpath, int Node)> _selectedNodeIds = new();
    // Handle for an open node selection; -1 = none.
    private int _bboxHandle = -1;
    // Last live transform pushed by a node drag; Identity = no live drag.
    private System.Numerics.Matrix3x2 _bboxLiveTransform = System.Numerics.Matrix3x2.Identity;
    private readonly Dictionary<Guid, FrameworkElement> placementViews = new();
    private readonly Dictionary<Guid, (double X, double Y)> dragStartPositions = new();
    private double zoom = 1d;
    private readonly UISettings systemUiSettings = new UISettings();
    private readonly Dictionary<nint, (nint Small, nint Large)> windowIconHandles = new();
    private readonly List<PlacementItem> copiedPlacements = new();
    private readonly Dictionary<Guid, StickerItem> copiedStickers = new();
    // Auto-remove jobs already scheduled — re-rendering the sticker card must not
    // schedule another.
    private readonly HashSet<Guid> _scheduledAutoRemoveJobs = new();
    private readonly Stack<PlacementSnapshot> undoStack = new();
    private readonly Stack<PlacementSnapshot> redoStack = new();
    /// <summary>
    /// Requires Application.Current to be an App; the window shares the App's single AppState
    /// instead of creating its own. The initializer runs before the constructor body, so State is
    /// already usable there.
    /// </summary>
    public AppState State { get; } = ((App)Microsoft.UI.Xaml.Application.Current).State;
    /// <summary>
    /// Read from preferences once when the window is built; ShowToolbarLabelsMenu_Click keeps the
    /// field and the preference in step afterwards.
    /// </summary>
    private bool _toolbarLabelsVisible = AppPreferences.ShowToolbarLabels;
    // Rate-limits the knife pressure warning pop-up while a slider is dragged past the limit.
    private DateTime _knifeWarnSuppressedUntil = DateTime.MinValue;
    /// <summary>
    /// The comparer ignores case, so strings that differ only in letter case count as one entry.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _usbSetupOffered =
        new(System.StringComparer.OrdinalIgnoreCase);
    // Per-job (sticker id → cancellation source) so the per-sticker X can stop its
    // own print without taking out others.

    // Busy guard per cutter target so we don't start a second job against the same
    // device while the first is still in flight.
    private readonly HashSet<string> _busyPrintTargets = new();
    // Stickers the auto-pack placed — the manually placed ones must never be re-fitted.
    private readonly HashSet<Guid> _autoPackedStickerIds = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _printJobCancellations = new();
    // Cached cut geometry per sticker, keyed on sticker.Id with a fingerprint of the
    // inputs, so redraws don't regenerate paths. Invalidated by clearing the dict or
    // by fingerprint mismatch.
    private readonly Dictionary<Guid, (string Fingerprint, List<(string Data, bool Closed)> Paths)> cutPathCache = new();
    // Selected-node cut paths are temporary visualizations. Keep them separate from
    // the normal sticker cut cache so picking a node does not erase the clean
    // per-layer/source geometry used elsewhere.
    private readonly Dictionary<Guid, (string Fingerprint, List<(string Data, bool Closed)> Paths)> cutPathSelectionCache = new();
    /// <summary>
    /// Same shape as cutPathCache, but each path also carries the id of the piece it came from, or
    /// null.
    /// </summary>
    private readonly Dictionary<Guid, (string Fingerprint, List<(string Data, bool Closed, Guid? SourcePieceId)> Paths)> cutPathSourceCache = new();
    // Library thumbnail cache — keyed on DisplayPath, so the same sticker isn't decoded
    // again on every scroll/redraw. Usage order is tracked in libraryThumbnailLru.
    private readonly Dictionary<string, (ImageSource Source, LinkedListNode<string> Lru)> libraryThumbnailCache = new();
    /// <summary>
    /// Entries are dropped once their Image is collected, so tracking a control here does not keep
    /// it alive.
    /// </summary>
    private readonly ConditionalWeakTable<Image, object> libraryThumbnailTagWatched = new();
    /// <summary>
    /// Each cache entry stores its own node in this list, so a hit can move or remove the node
    /// without searching the list.
    /// </summary>
    private readonly LinkedList<string> libraryThumbnailLru = new();
    // Decoded image cache — avoid re-loading from file on every redraw.
    private readonly Dictionary<string, ImageSource> _imageCache = new();

    /// <summary>96 DIPs make one inch (MmPerInch is in MainWindow.Assets.cs).</summary>
    internal const double DipPerInch = 96.0;
    // The CRT sweep period in seconds.
    private const double CrtSweepDuration = 8;
    // Pack previews take at most this many library stickers.
    private const byte LibraryPackCandidateLimit = 14;
    /// <summary>
    /// Used as the presenter's preferred minimum and as the floor when restored or saved bounds are
    /// clamped.
    /// </summary>
    private const int MinimumWindowWidth = 960;
    private const int MinimumWindowHeight = 640;
    /// <summary>
    /// Assigned in the constructor from the UI thread's queue. That happens before DeviceManager
    /// and the background license task use it.
    /// </summary>
    private DispatcherQueue dispatcher = null!;
    private BriroLia.Device.DeviceManager deviceManager = null!;
    /// <summary>
    /// True while RestoreWindowPlacement resizes and moves the window, so the Changed events and
    /// saves this causes are ignored.
    /// </summary>
    private bool _restoringWindowPlacement;
    /// <summary>
    /// Created on the first restored-state size or position change, then reused.
    /// </summary>
    private DispatcherTimer? _windowPlacementSaveTimer;
    private SolidColorBrush? _topBarGlass;
    private SolidColorBrush? _zoomBarGlass;
    private Window? _settingsWindow;
    private StorageFile? _currentSessionFile;
    private StorageFile? _currentTemplateFile;
    // Canvas pointer state: panning, placement drags, marquee selection and raster panning.
    private bool spacePanHeld;
    private bool panMode;
    private double panX;
    private double panY;
    private bool isPanning;
    private bool isDragging;
    private bool isMarqueeSelecting;
    private bool placementDragMoved;
    private Point dragStart;
    private double dragStartX;
    private double dragStartY;
    private double sheetStartLeft;
    private double sheetStartTop;
    private PlacementItem? draggedPlacement;
    private PlacementItem? _pendingClickCollapse;
    private Point marqueeStart;
    private Microsoft.UI.Xaml.Shapes.Rectangle? marqueeRect;
    private bool rasterPanning;
    private bool rasterPanMoved;
    private double rasterPanStartX;
    private double rasterPanStartY;
    // Path-edit pointer state: the node being dragged, freehand drawing and the node marquee.
    private CutPathNodeItem? _editNode;
    private int _editPart;
    private (double X, double Y) _editDragOrigin;
    private (double X, double Y, double? InX, double? InY, double? OutX, double? OutY) _editNodeStart;
    private bool _editDragMoved;
    private bool _editUndoCaptured;
    private bool _editMarquee;
    private Point _editMarqueeStart;
    private Point _editMarqueeCur;
    private bool _freehandDrawing;
    private Point _freehandLastPoint;
    public MainWindow()
    {
        {
            // Must run first, because every named element used below is created here.
            InitializeComponent();
            // The Bind* helpers stand for the x:Bind of MainWindow.xaml; State is set by its
            // initializer, so they bind to it here, once.
            BindProgressOverlay(ProgressOverlay, ProgressConfetti, ProgressActiveBorder, ProgressDoneBorder,
                CompletionMessageText, CompletionDetailText, JobLogList, CompletionJobLogList, JobStatusText,
                PhaseTrackGrid, JobPercentText, PhaseHeroText, PhaseHeroAccentText, PhaseHeroSecondText, PhaseHeroThirdText);
            BindCanvasToolbar(CutControlsDivider, CutOverlaysToggle, SheetBackgroundToggle, LayoutLockToggle,
                LayoutLockIcon, DocNameText, PlacementCountText);
            BindLibraryPanel(LibraryEmptyPanel, LibraryScroll, LibraryGroupsList, LibraryEmptyText, LibraryCountBadge,
                LibraryLocationText, LibraryScanningRing, ClearOrCloseLibraryItem, LibraryStickerCountText);
            BindViewMenu(MenuShowCutOverlays, MenuShowSheetBackground, MenuShowPrintColors, MenuShowRulers, MenuSnap,
                MenuLandscape, MenuLayoutLock);
            // Each accelerator is Ctrl plus a key code. Code 188 opens settings at page 0, and
            // codes 221 and 219 move the selected placement by +1 and −1.
            AddKeyboardAccelerator(188, delegate
            {
                ShowSettings(0);
            });
            AddKeyboardAccelerator(221, delegate
            {
                MoveSelectedPlacement(1);
            });
            AddKeyboardAccelerator(219, delegate
            {
                MoveSelectedPlacement(-1);
            });
            // Localized through T, with the app name as the fallback text.
            Title = T("App.name", "BriroLia");
            // Stored widths are clamped into each column's MinWidth..MaxWidth. For example, a
            // stored 50 with a MinWidth of 200 becomes 200, so an out-of-range preference can't
            // break the layout.
            LibraryColumn.Width = new Microsoft.UI.Xaml.GridLength(global::System.Math.Clamp(AppPreferences.LibraryColumnWidth, LibraryColumn.MinWidth, LibraryColumn.MaxWidth));
            InspectorColumn.Width = new Microsoft.UI.Xaml.GridLength(global::System.Math.Clamp(AppPreferences.InspectorColumnWidth, InspectorColumn.MinWidth, InspectorColumn.MaxWidth));
            // Taken before the device manager and the background task below, which both need it.
            dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            systemUiSettings.ColorValuesChanged += SystemUiSettings_ColorValuesChanged;
            // This first refresh uses whatever license status is known now; the background task at
            // the end refreshes it again after its check.
            State.RefreshLicenseStatus();
            // Only an overlapped presenter accepts these size limits.
            if (base.AppWindow.Presenter is OverlappedPresenter windowPresenter)
            {
                windowPresenter.PreferredMinimumWidth = MinimumWindowWidth;
                windowPresenter.PreferredMinimumHeight = MinimumWindowHeight;
            }
            RestoreWindowPlacement();
            // Content draws into the title area, and AppTitleBar becomes the drag region.
            base.ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);
            SetWindowIcon(this, force: true);
            if (Content is FrameworkElement rootEl)
            {
                // With handledEventsToo the root sees keys a child already handled, which is why
                // Root_KeyDown checks e.Handled itself before nudging.
                rootEl.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(Root_KeyDown), handledEventsToo: true);
                rootEl.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(Root_KeyUp), handledEventsToo: true);
                rootEl.ActualThemeChanged += delegate
                {
                    DotGridCanvas?.Invalidate();
                    SheetCanvasControl?.Invalidate();
                    UpdateWindowChrome(this, rootEl.ActualTheme);
                };
                // The handler is async, so the try/catch logs picker failures through Diag instead
                // of letting them escape the event.
                rootEl.Loaded += async delegate
                {
                    UpdateWindowChrome(this, rootEl.ActualTheme);
                    BriroLia.Features.Announcements.AnnouncementService.CheckOnLaunchAsync(this);
                    try
                    {
                        await ShowDevicePickerOnLaunchAsync();
                    }
                    catch (Exception ex)
                    {
                        // Logs the full exception text, including the stack.
                        Diag($"[launch-device-picker] {ex}");
                    }
                };
            }
            deviceManager = new BriroLia.Device.DeviceManager(dispatcher, State);
            // Subscribed before Start, so events from the running manager already have a handler.
            deviceManager.UsbSetupNeeded += SurfaceUsbInterfaceFixAsync;
            deviceManager.Start();
            // Runs after the manager has started.
            RestorePersistedPrintQueue();
            base.Closed += MainWindow_Closed;
            base.AppWindow.Closing += MainWindow_Closing;
            base.AppWindow.Changed += delegate (AppWindow a, AppWindowChangedEventArgs args)
            {
                // Changes caused by RestoreWindowPlacement, or seen under a non-overlapped
                // presenter, are not recorded.
                if (_restoringWindowPlacement || base.AppWindow.Presenter is not OverlappedPresenter presenter)
                {
                    return;
                }
                // Maximize is recorded at once. SaveWindowPlacement clears the flag when it saves
                // the window in restored state.
                if (args.DidPresenterChange && presenter.State == OverlappedPresenterState.Maximized)
                {
                    AppPreferences.MainWindowMaximized = true;
                }
                if (presenter.State == OverlappedPresenterState.Restored && (args.DidSizeChange || args.DidPositionChange || args.DidPresenterChange))
                {
                    if (_windowPlacementSaveTimer == null)
                    {
                        _windowPlacementSaveTimer = new()
                        {
                            Interval = TimeSpan.FromMilliseconds(500.0)
                        };
                        _windowPlacementSaveTimer.Tick += delegate
                        {
                            // The timer stops itself before saving, so each burst of changes
                            // causes a single save.
                            _windowPlacementSaveTimer.Stop();
                            SaveWindowPlacement();
                        };
                    }
                    // Stop then Start restarts the 500 ms wait on every change. A drag that fires
                    // many events therefore saves once, 500 ms after the last one.
                    _windowPlacementSaveTimer.Stop();
                    _windowPlacementSaveTimer.Start();
                }
            };
            base.Activated += delegate (object _, WindowActivatedEventArgs args)
            {
                if (args.WindowActivationState == WindowActivationState.Deactivated)
                {
                    // The held spacebar state would leak when the window lost focus
                    // — return to a clean canvas-pan baseline by clearing it.
                    spacePanHeld = false;
                }
            };
            State.StickerBorderEditing += OnStickerBorderEditing;
            // Initial values come from preferences. They are set before the handler below is
            // attached, so these two assignments are not written back.
            State.ShowCutOverlays = AppPreferences.ShowCutOverlays;
            State.ShowSheetBackground = AppPreferences.ShowSheetBackground;
            // Runs for every State property change. Specific names trigger their own side effects,
            // and the RenderPlacements call in the middle runs for all of them.
            State.PropertyChanged += delegate (object _, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "ShowCutOverlays")
                {
                    AppPreferences.ShowCutOverlays = State.ShowCutOverlays;
                }
                if (e.PropertyName == "ShowSheetBackground")
                {
                    AppPreferences.ShowSheetBackground = State.ShowSheetBackground;
                    ApplySheetBackground();
                }
                if (e.PropertyName == "ShowRulers")
                {
                    UpdateRulers();
                }
                if (e.PropertyName == "CanvasLandscape")
                {
                    // Re-centre and fit on the new canvas orientation.
                    Fit_Click(this, new RoutedEventArgs());
                }
                // Margin and corner radius changes invalidate the cached cut paths.
                if (e.PropertyName == nameof(State.SelectedCutLayerMarginMm)
                    || e.PropertyName == nameof(State.SelectedCutLayerCornerRadiusMm))
                {
                    // Cleared before RenderPlacements below, so the redraw rebuilds the cut paths
                    // with the new margin or radius instead of reusing cached ones.
                    ClearCutPathCaches();
                }
                // Runs for every property name, listed or not.
                RenderPlacements();
                if (e.PropertyName == nameof(State.SelectedPlacement) || e.PropertyName == nameof(State.SelectedSticker))
                {
                    // Refresh the Raster adjustment sliders from the newly
                    // selected sticker's stored values so the panel reflects
                    // the actual state of what's selected.
                    StickerItem? sticker = State.SelectedSticker;
                    if (sticker is null && State.SelectedPlacement is PlacementItem placement)
                    {
                        // When no sticker is selected, a selected placement stands in for its
                        // sticker.
                        sticker = State.Stickers.FirstOrDefault((StickerItem s) => s.Id == placement.StickerId);
                    }
                    // With nothing selected, the sliders fall back to neutral values: saturation
                    // 1, brightness 0, contrast 1 and hue 0.
                    State.LoadImageAdjustments(sticker?.RasterAdjustSaturation ?? 1.0, sticker?.RasterAdjustBrightness ?? 0.0, sticker?.RasterAdjustContrast ?? 1.0, sticker?.RasterAdjustHue ?? 0.0);
                    UpdateInspectorPanels();
                }
                if (e.PropertyName == "DocumentDirty" || e.PropertyName == "DocumentModified")
                {
                    // Either flag shows the dot; the dot is hidden only when both are false.
                    DirtyDot.Visibility = ((State.DocumentDirty || State.DocumentModified) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed);
                }
                if (e.PropertyName == nameof(State.JobPhase))
                {
                    UpdatePhaseTrack();
                }
                if (e.PropertyName == nameof(State.ShowProgress))
                {
                    OnProgressVisibilityChanged();
                }
                if (e.PropertyName == nameof(State.LayoutLocked) || e.PropertyName == nameof(State.LibraryStickerCount))
                {
                    UpdateCommandStates();
                }
                if (e.PropertyName == nameof(State.SelectedCutLayerMarginMm)
                    || e.PropertyName == nameof(State.SelectedCutLayerCornerRadiusMm))
                {
                    UpdateMarginPreviewWarning();
                }
            };
            State.JobLogEvents.CollectionChanged += delegate
            {
                // The ScrollViewer clamps a vertical offset of double.MaxValue to its end, so both
                // logs follow the newest entry.
                JobLogScroll?.ChangeView(null, double.MaxValue, null);
                CompletionJobLogScroll?.ChangeView(null, double.MaxValue, null);
            };
            State.Placements.CollectionChanged += delegate
            {
                // Any add, remove, move or replace in Placements triggers a redraw.
                RenderPlacements();
            };
            CenterSheet();
            RenderPlacements();
            UpdateInspectorPanels();
            UpdateToolbarLabels();
            InitAdaptiveBars();
            RebuildRecentMenu();
            StartDotGridAnimation();
            StartAutoSaveTimer();
            LoadBackgroundLibrary();
            LoadCustomMediaTypes();
            LoadSettingsDefaults();
            // Comes after the loads and defaults above, so the document starts clean despite the
            // State assignments they make.
            State.MarkClean();
            // These callbacks let AppState run window-level commands and dialogs. Each lambda
            // reads base.Content.XamlRoot when it is called, so the content must exist by then.
            State.ConfirmKnifePressureChange = delegate (System.Action revert)
            {
                ConfirmKnifePressureWarningAsync(revert, base.Content.XamlRoot);
            };
            State.ConfirmDieCutChange = delegate (System.Action accept, System.Action revert)
            {
                ConfirmDieCutWarningAsync(base.Content.XamlRoot, accept, revert);
            };
            State.SetSingleOutline = delegate (BriroLia.Models.CutLayerDto layer, bool enabled)
            {
                CmdSetSingleOutline(layer, enabled);
            };
            State.SetUnifiedOutline = delegate (bool enabled)
            {
                CmdSetUnifiedOutline(enabled);
            };
            // Each adjustment preview change writes the values onto the sticker through
            // CommitImageAdjustments.
            State.ImageAdjustPreviewChanged = CommitImageAdjustments;
            State.SetCutLayerShape = delegate (BriroLia.Models.CutLayerDto layer, BriroLia.Models.CutShapeDto shape)
            {
                CmdSetCutLayerShape(layer, shape);
            };
            State.SetEditPathTransform = delegate (char field, double inches)
            {
                SetEditPathTransform(field, inches);
            };
            // License check runs off the UI thread; the status is refreshed on the
            // dispatcher once it completes.
            Task.Run(delegate
            {
                // The grant is applied before the license check, so the check runs with it in
                // place.
                ApplyBuildResetGrant();
                NativeCore.Core.TryLicenseCheckIfNeeded();
                // RefreshLicenseStatus goes through the dispatcher because this delegate runs on a
                // thread-pool thread.
                dispatcher.TryEnqueue(State.RefreshLicenseStatus);
            });
        }
    }

    private void RestoreWindowPlacement()
    {
        // Without an overlapped presenter, no saved bounds are applied.
        OverlappedPresenter? presenter = base.AppWindow.Presenter as OverlappedPresenter;
        if (presenter is null)
        {
            return;
        }
        // Uses the work area of the display nearest the window, so stored bounds are clamped to a
        // display that exists.
        RectInt32 workArea = DisplayArea.GetFromWindowId(base.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        SizeInt32 currentSize = base.AppWindow.Size;
        // A stored size of zero or less falls back to the current size. The result is then clamped
        // to the work area and the minimums.
        SizeInt32 size = WindowPlacement.ClampSize(new SizeInt32(StoredWindowDimension(AppPreferences.MainWindowWidth, currentSize.Width), StoredWindowDimension(AppPreferences.MainWindowHeight, currentSize.Height)), workArea, MinimumWindowWidth, MinimumWindowHeight);
        // Without a saved position, the window is centred in the work area; a saved position is
        // clamped so the window stays inside it.
        PointInt32 position = WindowPlacement.ClampPosition(AppPreferences.MainWindowPositionSaved ? new PointInt32(StoredWindowCoordinate(AppPreferences.MainWindowX, workArea.X), StoredWindowCoordinate(AppPreferences.MainWindowY, workArea.Y)) : WindowPlacement.CenterPosition(size, workArea), size, workArea);
        _restoringWindowPlacement = true;
        try
        {
            // Resize and Move come before Maximize, so the normal bounds are in place underneath
            // the maximized window.
            base.AppWindow.Resize(size);
            base.AppWindow.Move(position);
            if (AppPreferences.MainWindowMaximized)
            {
                presenter.Maximize();
            }
        }
        finally
        {
            // The finally block clears the guard even if a call above throws, so later changes are
            // saved again.
            _restoringWindowPlacement = false;
        }
    }

    private void SaveWindowPlacement()
    {
        if (_restoringWindowPlacement)
        {
            return;
        }
        OverlappedPresenter? presenter = base.AppWindow.Presenter as OverlappedPresenter;
        if (presenter is null)
        {
            return;
        }
        // When maximized, only the flag is set and the last restored bounds are kept, so
        // un-maximizing returns to them.
        if (presenter.State == OverlappedPresenterState.Maximized)
        {
            AppPreferences.MainWindowMaximized = true;
            return;
        }
        // A minimized window, or any other state, saves nothing.
        if (presenter.State != OverlappedPresenterState.Restored)
        {
            return;
        }
        RectInt32 workArea = DisplayArea.GetFromWindowId(base.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Clamped before storing, so the next RestoreWindowPlacement starts from bounds that fit.
        SizeInt32 size = WindowPlacement.ClampSize(base.AppWindow.Size, workArea, MinimumWindowWidth, MinimumWindowHeight);
        PointInt32 position = WindowPlacement.ClampPosition(base.AppWindow.Position, size, workArea);
        AppPreferences.MainWindowWidth = size.Width;
        AppPreferences.MainWindowHeight = size.Height;
        AppPreferences.MainWindowX = position.X;
        AppPreferences.MainWindowY = position.Y;
        // Marks X/Y as stored; until it is set, RestoreWindowPlacement centres the window instead.
        AppPreferences.MainWindowPositionSaved = true;
        AppPreferences.MainWindowMaximized = false;
    }

    private static int StoredWindowDimension(double value, int fallback)
    {
        // Zero or a negative value returns the fallback. Otherwise the value is capped at
        // int.MaxValue and truncated, so 1280.6 becomes 1280.
        if (value <= 0.0)
        {
            return fallback;
        }
        return (int)global::System.Math.Min(value, int.MaxValue);
    }

    private static int StoredWindowCoordinate(double value, int fallback)
    {
        // Values outside the int range return the fallback. Negative values are kept, since they
        // are valid on monitors left of or above the primary; -1920.5 truncates toward zero to
        // -1920.
        if (value < int.MinValue || value > int.MaxValue)
        {
            return fallback;
        }
        return (int)value;
    }

    private void AddKeyboardAccelerator(int key, Action action)
    {
        // The modifier is fixed to Control, so callers pass only the key code.
        KeyboardAccelerator accelerator = new KeyboardAccelerator
        {
            Key = (Windows.System.VirtualKey)key,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        accelerator.Invoked += delegate (KeyboardAccelerator _, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Setting Handled after the action keeps the key from being processed further.
            action();
            args.Handled = true;
        };
        (RootGrid).KeyboardAccelerators.Add(accelerator);
    }

    // Reads the "TrialResetToken" assembly metadata; when present, applies a
    // build-reset license grant with it. No-op when the attribute is empty/missing.
    private static void ApplyBuildResetGrant()
    {
        // Reads the attributes declared on the running assembly and takes the first one with that
        // key.
        var trialToken = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TrialResetToken")?.Value;
        if (string.IsNullOrEmpty(trialToken)) return;

        // The grant expires seven days from now.
        long expiry = System.DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
        // The expiry is passed as Unix seconds.
        NativeCore.Core.TryApplyLicenseGrant("b:" + trialToken, expiry);
    }

    // Applies the saved default job settings to the current state.
    private void LoadSettingsDefaults()
    {
        // Migration runs first, so the safety margin read below is the migrated value.
        AppPreferences.MigrateSafetyMarginDefault();
        // Each job setting on State is overwritten from the saved defaults.
        State.CutMarginMm = AppPreferences.DefaultCutMarginMm;
        State.PerfDashLengthMm = AppPreferences.DefaultPerfCutDashLengthMm;
        State.PerfDashSpacingMm = AppPreferences.DefaultPerfCutDashSpacingMm;
        State.StickerGapMm = AppPreferences.DefaultStickerGapMm;
        State.SafetyMarginMm = AppPreferences.DefaultSafetyMarginMm;
        State.PackMaxStickerSizeMm = AppPreferences.DefaultPackMaxStickerSizeMm;
        State.PackAllowsRotation = AppPreferences.DefaultPackAllowsRotation;
        State.OvercutExteriorCorners = AppPreferences.DefaultOvercutExteriorCorners;
        State.OvercutExtensionMm = AppPreferences.DefaultOvercutExtensionMm;
        State.PreferTopDownPerfCutting = AppPreferences.DefaultPreferTopDownPerfCutting;
        State.CanvasLandscape = AppPreferences.DefaultCanvasLandscape;
    }

    private void ShowToolbarLabelsMenu_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's new check state becomes both the field and the saved preference.
        _toolbarLabelsVisible = ((ToggleMenuFlyoutItem)sender).IsChecked;
        AppPreferences.ShowToolbarLabels = _toolbarLabelsVisible;
        UpdateToolbarLabels();
    }

    private void UpdateToolbarLabels()
    {
        // The menu item is null-checked, but the labels below are set without a check.
        if (ShowToolbarLabelsMenuItem != null)
        {
            ShowToolbarLabelsMenuItem.IsChecked = _toolbarLabelsVisible;
        }
        // One visibility value is applied to every toolbar and zoom-bar label.
        Microsoft.UI.Xaml.Visibility v = _toolbarLabelsVisible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        UndoToolLabel.Visibility = v;
        RedoToolLabel.Visibility = v;
        SaveToolLabel.Visibility = v;
        OpenToolLabel.Visibility = v;
        NewToolLabel.Visibility = v;
        FitZoomLabel.Visibility = v;
        FitSelZoomLabel.Visibility = v;
        ActualZoomLabel.Visibility = v;
        CutZoomLabel.Visibility = v;
        BgZoomLabel.Visibility = v;
        PanZoomLabel.Visibility = v;
        LockZoomLabel.Visibility = v;
    }

    private void InitAdaptiveBars()
    {
        // The tint follows the root's theme at the time of the call; with no content, the theme
        // counts as light.
        bool dark = (base.Content as FrameworkElement)?.ActualTheme == ElementTheme.Dark;
        // Dark uses near-black at alpha 208 (about 82% opaque); light uses white at alpha 224
        // (about 88%).
        Windows.UI.Color tint = dark
            ? Windows.UI.Color.FromArgb(208, 22, 22, 30)
            : Windows.UI.Color.FromArgb(224, 255, 255, 255);
        // Two separate brushes, so each bar's background can change independently.
        _topBarGlass  = new SolidColorBrush(tint);
        _zoomBarGlass = new SolidColorBrush(tint);
        TopToolbarBar.Background  = _topBarGlass;
        ZoomToolbarBar.Background = _zoomBarGlass;
    }

    /// <summary>
    /// Holding Space turns a left drag on the canvas into a pan; the arrow keys nudge the
    /// selection by 1 DIP, or 10 with Shift. Keys typed into a text field are left alone.
    /// </summary>
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Checked before Space as well, so a space typed into a text box doesn't start panning.
        if (IsTextInputFocused()) return;
        if (e.Key == Windows.System.VirtualKey.Space)
        {
            // Set even when a child already handled the key, because this handler also receives
            // handled events.
            spacePanHeld = true;
            return;
        }
        // A focused control that used the arrow key (a slider, a list) keeps it.
        if (e.Handled) return;
        // Shift is read from the keyboard state at the moment of the key-down.
        bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        double step = shift ? 10 : 1;
        (double dx, double dy) = e.Key switch
        {
            Windows.System.VirtualKey.Left => (-step, 0d),
            Windows.System.VirtualKey.Right => (step, 0d),
            Windows.System.VirtualKey.Up => (0d, -step),
            Windows.System.VirtualKey.Down => (0d, step),
            _ => (0d, 0d),
        };
        // Any other key yields (0,0) and is left unhandled. Shift+Up, for example, gives (0,−10).
        if (dx == 0 && dy == 0) return;
        NudgeSelection(dx, dy);
        e.Handled = true;
    }

    private void Root_KeyUp(object sender, KeyRoutedEventArgs e)
    {
        // There is no text-focus check here, so releasing Space always clears the pan flag.
        if (e.Key == Windows.System.VirtualKey.Space)
            spacePanHeld = false;
    }

    /// <summary>
    /// Writes the inspector's image adjustment values onto the selected sticker (or the sticker of
    /// the selected placement) and redraws.
    /// </summary>
    private void CommitImageAdjustments()
    {
        StickerItem? sticker = State.SelectedSticker;
        // Uses the same fallback as the selection handler: the placement's sticker when no sticker
        // is selected.
        if (sticker is null && State.SelectedPlacement is PlacementItem placement)
            sticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
        // Without any sticker, the values stay on State only.
        if (sticker is null) return;
        sticker.RasterAdjustSaturation = State.ImageAdjustSaturation;
        sticker.RasterAdjustBrightness = State.ImageAdjustBrightness;
        sticker.RasterAdjustContrast = State.ImageAdjustContrast;
        sticker.RasterAdjustHue = State.ImageAdjustHue;
        // The document is marked dirty before the redraw.
        State.MarkDirty();
        RenderPlacements();
    }

    /// <summary>The inspector's reset: neutral adjustments (saturation and contrast 1, brightness and hue 0), committed.</summary>
    internal void CmdResetImageAdjustments()
    {
        // State is set to neutral first; the commit then copies those values onto the sticker.
        State.LoadImageAdjustments(1.0, 0.0, 1.0, 0.0);
        CommitImageAdjustments();
    }

    /// <summary>
    /// Created on the first show and reused for later shows.
    /// </summary>
    private DispatcherTimer? _progressAnimationTimer;

    /// <summary>
    /// While the progress view is shown its canvases are redrawn about 30 times a second and the
    /// elapsed time is kept current; the animation stops when it is hidden.
    /// </summary>
    private void OnProgressVisibilityChanged()
    {
        // Hiding stops the timer but keeps it for the next show.
        if (!State.ShowProgress)
        {
            _progressAnimationTimer?.Stop();
            return;
        }
        // Elapsed time restarts on every show, and clearing _confettiStart resets the confetti.
        _progressStart = DateTime.Now;
        _confettiStart = null;
        ApplyProgressLogVisibility();
        if (_progressAnimationTimer is null)
        {
            _progressAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _progressAnimationTimer.Tick += delegate
            {
                // The m:ss format shows only the minutes component, so 75 s reads 1:15 and 3725 s
                // reads 2:05.
                ProgressElapsed.Text = (DateTime.Now - _progressStart).ToString(@"m\:ss");
                JobBarCanvas?.Invalidate();
                ProgressDotGrid?.Invalidate();
                ProgressCrt?.Invalidate();
                ProgressConfetti?.Invalidate();
                CompletionCrt?.Invalidate();
            };
        }
        _progressAnimationTimer.Start();
    }
}
