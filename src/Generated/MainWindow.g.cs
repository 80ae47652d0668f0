// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with MainWindow.xaml. Connect is MainWindow.Connect.cs (the compiler's own Connect, checked in).
// The elements named for the Bind* helpers (MainWindow.StateBindings.cs) have fields here but no case in that Connect.
namespace BriroLia
{
    partial class MainWindow : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;
        private global::Microsoft.UI.Xaml.Controls.Grid AppTitleBar;
        private global::Microsoft.UI.Xaml.Controls.Grid ProgressOverlay;
        private global::Microsoft.UI.Xaml.Controls.Border OutputReminderBanner;
        private global::Microsoft.UI.Xaml.Controls.Grid BulkQueueOverlay;
        private global::Microsoft.UI.Xaml.Controls.TextBlock OutputReminderText;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl ProgressDotGrid;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl ProgressConfetti;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl CompletionCrt;
        private global::Microsoft.UI.Xaml.Controls.Border CompletionJobLogPanel;
        private global::Microsoft.UI.Xaml.Controls.Grid CompletionSheetContainer;
        private global::Microsoft.UI.Xaml.Controls.Button PrintAnotherButton;
        private global::Microsoft.UI.Xaml.Controls.Button CompletionLogToggleButton;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl CompletionSheetCanvas;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer CompletionJobLogScroll;
        private global::Microsoft.UI.Xaml.Controls.Border JobLogPanel;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl ProgressCrt;
        private global::Microsoft.UI.Xaml.Controls.Button ProgressCloseButton;
        private global::Microsoft.UI.Xaml.Controls.Button CancelJobButton;
        private global::Microsoft.UI.Xaml.Controls.Button LogToggleButton;
        private global::Microsoft.UI.Xaml.Controls.Button ExportLogButton;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer JobLogScroll;
        private global::Microsoft.UI.Xaml.Controls.TextBlock JobLogCursor;
        private global::Microsoft.UI.Xaml.Media.Animation.Storyboard JobLogCursorBlink;
        private global::Microsoft.UI.Xaml.Controls.Border PhasePrepare;
        private global::Microsoft.UI.Xaml.Controls.Border PhaseConn1;
        private global::Microsoft.UI.Xaml.Controls.Border PhaseUpload;
        private global::Microsoft.UI.Xaml.Controls.Border PhaseConn2;
        private global::Microsoft.UI.Xaml.Controls.Border PhasePrint;
        private global::Microsoft.UI.Xaml.Controls.Border PhaseConn3;
        private global::Microsoft.UI.Xaml.Controls.Border PhaseCut;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl JobBarCanvas;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl MiniSheetCanvas;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ProgressElapsed;
        private global::Microsoft.UI.Xaml.Controls.Border ProgressDoneBorder;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CompletionMessageText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CompletionDetailText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl CompletionJobLogList;
        private global::Microsoft.UI.Xaml.Controls.Border ProgressActiveBorder;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PhaseHeroText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PhaseHeroSecondText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PhaseHeroThirdText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PhaseHeroAccentText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock JobStatusText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock JobPercentText;
        private global::Microsoft.UI.Xaml.Controls.Grid PhaseTrackGrid;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl JobLogList;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition LibraryColumn;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition InspectorColumn;
        private global::Microsoft.UI.Xaml.Controls.Grid EditRoot;
        private global::BriroLia.Views.InspectorView InspectorViewHost;
        private global::BriroLia.ResizeGrip LibraryResizeGrip;
        private global::BriroLia.ResizeGrip InspectorResizeGrip;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl DotGridCanvas;
        private global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl SheetCanvasControl;
        private global::Microsoft.UI.Xaml.Controls.Canvas CanvasHost;
        private global::Microsoft.UI.Xaml.Controls.Border TopToolbarBar;
        private global::Microsoft.UI.Xaml.Controls.Border ZoomToolbarBar;
        private global::Microsoft.UI.Xaml.Controls.Slider ZoomSlider;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ZoomLabelText;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton PanToggleButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LockZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BgZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CutZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PanZoomLabel;
        private global::Microsoft.UI.Xaml.Shapes.Rectangle CutControlsDivider;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton CutOverlaysToggle;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton SheetBackgroundToggle;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton LayoutLockToggle;
        private global::Microsoft.UI.Xaml.Controls.FontIcon LayoutLockIcon;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ActualZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FitSelZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FitZoomLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock DocNameText;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PlacementCountText;
        private global::Microsoft.UI.Xaml.Shapes.Ellipse DirtyDot;
        private global::Microsoft.UI.Xaml.Controls.Button UndoToolButton;
        private global::Microsoft.UI.Xaml.Controls.Button RedoToolButton;
        private global::Microsoft.UI.Xaml.Controls.Button SaveToolButton;
        private global::Microsoft.UI.Xaml.Controls.Button OpenToolButton;
        private global::Microsoft.UI.Xaml.Controls.Button NewToolButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock NewToolLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock OpenToolLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SaveToolLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock RedoToolLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock UndoToolLabel;
        private global::Microsoft.UI.Xaml.Controls.Canvas RulerLayer;
        private global::Microsoft.UI.Xaml.Controls.Border SheetView;
        private global::Microsoft.UI.Xaml.Controls.Canvas PlacementLayer;
        private global::Microsoft.UI.Xaml.Controls.Canvas NodeEditorLayer;
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer LibraryScroll;
        private global::Microsoft.UI.Xaml.Controls.Border LibraryDropBar;
        private global::Microsoft.UI.Xaml.Controls.Border LibraryCountBadge;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryStickerCountText;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing LibraryScanningRing;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem ClearOrCloseLibraryItem;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LibraryEmptyPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryEmptyText;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl LibraryGroupsList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryLocationText;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem ShowToolbarLabelsMenuItem;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuShowCutOverlays;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuShowSheetBackground;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuShowPrintColors;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuShowRulers;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuSnap;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuLandscape;
        private global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MenuLayoutLock;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuUndo;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuRedo;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuCopy;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuPaste;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuDuplicate;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuDelete;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuSelectAll;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuDeselectAll;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuAutoPack;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuShufflePack;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuMoveForward;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuMoveBackward;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem OpenRecentMenu;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuExportPng;
        private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem MenuExportPdf;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///MainWindow.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
