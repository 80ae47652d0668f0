#nullable enable
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using System.Numerics;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Models;
using BriroLia.Views;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2605")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            {
                this.RootGrid = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Grid>(target);
            }
            break;
        case 11:
            {
                global::Microsoft.UI.Xaml.Input.KeyboardAccelerator element11 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Input.KeyboardAccelerator>(target);
                ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)element11).Invoked += this.Delete_Invoked;
            }
            break;
        case 12:
            {
                global::Microsoft.UI.Xaml.Input.KeyboardAccelerator element12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Input.KeyboardAccelerator>(target);
                ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)element12).Invoked += this.Delete_Invoked;
            }
            break;
        case 13:
            {
                this.AppTitleBar = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Grid>(target);
            }
            break;
        case 14:
            {
                this.ProgressOverlay = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Grid>(target);
            }
            break;
        case 15:
            {
                this.OutputReminderBanner = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 16:
            {
                this.BulkQueueOverlay = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Grid>(target);
            }
            break;
        case 17:
            {
                this.OutputReminderText = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 18:
            {
                this.ProgressDotGrid = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element18 = this.ProgressDotGrid;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element18).Draw += this.ProgressDotGrid_Draw;
            }
            break;
        case 19:
            {
                this.ProgressConfetti = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element19 = this.ProgressConfetti;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element19).Draw += this.ProgressConfetti_Draw;
            }
            break;
        case 22:
            {
                this.CompletionCrt = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element22 = this.CompletionCrt;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element22).Draw += this.ProgressCrt_Draw;
            }
            break;
        case 25:
            {
                this.CompletionJobLogPanel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 26:
            {
                this.CompletionSheetContainer = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Grid>(target);
            }
            break;
        case 27:
            {
                this.PrintAnotherButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.PrintAnotherButton).Click += this.PrintAnother_Click;
            }
            break;
        case 28:
            {
                global::Microsoft.UI.Xaml.Controls.Button element28 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element28).Click += this.CloseProgress_Click;
            }
            break;
        case 29:
            {
                this.CompletionLogToggleButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.CompletionLogToggleButton).Click += this.ToggleProgressLog_Click;
            }
            break;
        case 30:
            {
                global::Microsoft.UI.Xaml.Controls.Button element30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element30).Click += this.ExportProgressLog_Click;
            }
            break;
        case 31:
            {
                this.CompletionSheetCanvas = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element31 = this.CompletionSheetCanvas;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element31).Draw += this.MiniSheetCanvas_Draw;
            }
            break;
        case 32:
            {
                this.CompletionJobLogScroll = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            }
            break;
        case 35:
            {
                this.JobLogPanel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 36:
            {
                this.ProgressCrt = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element36 = this.ProgressCrt;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element36).Draw += this.ProgressCrt_Draw;
            }
            break;
        case 37:
            {
                this.ProgressCloseButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ProgressCloseButton).Click += this.CloseProgress_Click;
            }
            break;
        case 38:
            {
                this.CancelJobButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.CancelJobButton).Click += this.CancelPrint_Click;
            }
            break;
        case 39:
            {
                this.LogToggleButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.LogToggleButton).Click += this.ToggleProgressLog_Click;
            }
            break;
        case 40:
            {
                this.ExportLogButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ExportLogButton).Click += this.ExportProgressLog_Click;
            }
            break;
        case 41:
            {
                this.JobLogScroll = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            }
            break;
        case 43:
            {
                this.JobLogCursor = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 44:
            {
                this.JobLogCursorBlink = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Media.Animation.Storyboard>(target);
            }
            break;
        case 48:
            {
                this.PhasePrepare = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 49:
            {
                this.PhaseConn1 = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 50:
            {
                this.PhaseUpload = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 51:
            {
                this.PhaseConn2 = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 52:
            {
                this.PhasePrint = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 53:
            {
                this.PhaseConn3 = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 54:
            {
                this.PhaseCut = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 55:
            {
                this.JobBarCanvas = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element55 = this.JobBarCanvas;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element55).Draw += this.JobBar_Draw;
            }
            break;
        case 61:
            {
                this.MiniSheetCanvas = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element61 = this.MiniSheetCanvas;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element61).Draw += this.MiniSheetCanvas_Draw;
            }
            break;
        case 62:
            {
                this.ProgressElapsed = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 63:
            {
                this.LibraryColumn = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
            }
            break;
        case 64:
            {
                this.InspectorColumn = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
            }
            break;
        case 65:
            {
                global::Microsoft.UI.Xaml.Controls.Border element65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element65).DragOver += this.Import_DragOver;
                ((global::Microsoft.UI.Xaml.UIElement)element65).Drop += this.Import_Drop;
            }
            break;
        case 66:
            {
                global::Microsoft.UI.Xaml.Controls.Grid element66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                this.EditRoot = element66;
                ((global::Microsoft.UI.Xaml.FrameworkElement)element66).SizeChanged += this.CanvasHost_SizeChanged;
                ((global::Microsoft.UI.Xaml.UIElement)element66).DragOver += this.Import_DragOver;
                ((global::Microsoft.UI.Xaml.UIElement)element66).Drop += this.Import_Drop;
                ((global::Microsoft.UI.Xaml.UIElement)element66).PointerPressed += this.Workspace_PointerPressed;
            }
            break;
        case 67:
            {
                this.InspectorViewHost = global::WinRT.CastExtensions.As<global::BriroLia.Views.InspectorView>(target);
            }
            break;
        case 68:
            {
                this.LibraryResizeGrip = global::WinRT.CastExtensions.As<global::BriroLia.ResizeGrip>(target);
                global::Microsoft.UI.Xaml.UIElement element68 = (global::Microsoft.UI.Xaml.UIElement)this.LibraryResizeGrip;
                element68.PointerEntered += this.LibraryGrip_PointerEntered;
                element68.PointerExited += this.LibraryGrip_PointerExited;
                element68.PointerPressed += this.LibraryGrip_PointerPressed;
                element68.PointerMoved += this.LibraryGrip_PointerMoved;
                element68.PointerReleased += this.LibraryGrip_PointerReleased;
            }
            break;
        case 69:
            {
                this.InspectorResizeGrip = global::WinRT.CastExtensions.As<global::BriroLia.ResizeGrip>(target);
                global::Microsoft.UI.Xaml.UIElement element69 = (global::Microsoft.UI.Xaml.UIElement)this.InspectorResizeGrip;
                element69.PointerEntered += this.InspectorGrip_PointerEntered;
                element69.PointerExited += this.InspectorGrip_PointerExited;
                element69.PointerPressed += this.InspectorGrip_PointerPressed;
                element69.PointerMoved += this.InspectorGrip_PointerMoved;
                element69.PointerReleased += this.InspectorGrip_PointerReleased;
            }
            break;
        case 70:
            {
                this.DotGridCanvas = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element70 = this.DotGridCanvas;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element70).Draw += this.DotGridCanvas_Draw;
            }
            break;
        case 71:
            {
                this.SheetCanvasControl = global::WinRT.CastExtensions.As<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl>(target);
                global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl element71 = this.SheetCanvasControl;
                ((global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)element71).Draw += this.SheetCanvasControl_Draw;
            }
            break;
        case 72:
            {
                this.CanvasHost = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Canvas>(target);
                global::Microsoft.UI.Xaml.UIElement element72 = (global::Microsoft.UI.Xaml.UIElement)this.CanvasHost;
                element72.PointerPressed += this.CanvasHost_PointerPressed;
                element72.PointerMoved += this.CanvasHost_PointerMoved;
                element72.PointerReleased += this.CanvasHost_PointerReleased;
                element72.PointerWheelChanged += this.CanvasHost_PointerWheelChanged;
                element72.DoubleTapped += this.CanvasHost_DoubleTapped;
                element72.RightTapped += this.CanvasHost_RightTapped;
            }
            break;
        case 73:
            {
                this.TopToolbarBar = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 74:
            {
                this.ZoomToolbarBar = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 75:
            {
                global::Microsoft.UI.Xaml.Controls.Button element75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element75).Click += this.Fit_Click;
            }
            break;
        case 76:
            {
                global::Microsoft.UI.Xaml.Controls.Button element76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element76).Click += this.FitSelection_Click;
            }
            break;
        case 77:
            {
                global::Microsoft.UI.Xaml.Controls.Button element77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element77).Click += this.ActualSize_Click;
            }
            break;
        case 78:
            {
                global::Microsoft.UI.Xaml.Controls.Button element78 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element78).Click += this.ZoomOut_Click;
            }
            break;
        case 79:
            {
                this.ZoomSlider = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Slider>(target);
                global::Microsoft.UI.Xaml.Controls.Slider element79 = this.ZoomSlider;
                ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)element79).ValueChanged += this.ZoomSlider_ValueChanged;
            }
            break;
        case 80:
            {
                this.ZoomLabelText = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 81:
            {
                global::Microsoft.UI.Xaml.Controls.Button element81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element81).Click += this.ZoomIn_Click;
            }
            break;
        case 82:
            {
                this.PanToggleButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.PanToggleButton).Click += this.PanToggle_Click;
            }
            break;
        case 84:
            {
                global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton element84 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)element84).Click += this.CutToggle_Click;
            }
            break;
        case 85:
            {
                global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton element85 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)element85).Click += this.BgToggle_Click;
            }
            break;
        case 88:
            {
                this.LockZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 89:
            {
                this.BgZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 90:
            {
                this.CutZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 91:
            {
                this.PanZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 92:
            {
                this.ActualZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 93:
            {
                this.FitSelZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 94:
            {
                this.FitZoomLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 95:
            {
                this.DocNameText = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 96:
            {
                this.DirtyDot = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Shapes.Ellipse>(target);
            }
            break;
        case 98:
            {
                this.UndoToolButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.UndoToolButton).Click += this.Undo_Click;
            }
            break;
        case 99:
            {
                this.RedoToolButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.RedoToolButton).Click += this.Redo_Click;
            }
            break;
        case 100:
            {
                this.SaveToolButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SaveToolButton).Click += this.SaveSession_Click;
            }
            break;
        case 101:
            {
                this.OpenToolButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.OpenToolButton).Click += this.OpenSession_Click;
            }
            break;
        case 102:
            {
                this.NewToolButton = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.NewToolButton).Click += this.NewSession_Click;
            }
            break;
        case 103:
            {
                this.NewToolLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 104:
            {
                this.OpenToolLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 105:
            {
                this.SaveToolLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 106:
            {
                this.RedoToolLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 107:
            {
                this.UndoToolLabel = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.TextBlock>(target);
            }
            break;
        case 108:
            {
                this.RulerLayer = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Canvas>(target);
            }
            break;
        case 109:
            {
                this.SheetView = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 110:
            {
                this.PlacementLayer = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Canvas>(target);
            }
            break;
        case 111:
            {
                this.NodeEditorLayer = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Canvas>(target);
            }
            break;
        case 113:
            {
                this.LibraryScroll = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
            }
            break;
        case 114:
            {
                this.LibraryDropBar = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.Border>(target);
            }
            break;
        case 117:
            {
                global::Microsoft.UI.Xaml.Controls.StackPanel element117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element117).DragOver += this.LibraryGroup_DragOver;
                ((global::Microsoft.UI.Xaml.UIElement)element117).DragLeave += this.LibraryGroup_DragLeave;
                ((global::Microsoft.UI.Xaml.UIElement)element117).Drop += this.LibraryGroup_Drop;
            }
            break;
        case 118:
            {
                global::Microsoft.UI.Xaml.Controls.Border element118 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element118).DragStarting += this.GroupHeader_DragStarting;
                ((global::Microsoft.UI.Xaml.UIElement)element118).Tapped += this.GroupHeader_Tapped;
                ((global::Microsoft.UI.Xaml.UIElement)element118).RightTapped += this.GroupHeader_RightTapped;
            }
            break;
        case 121:
            {
                global::Microsoft.UI.Xaml.Controls.Border element121 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                ((global::Microsoft.UI.Xaml.UIElement)element121).DragStarting += this.StickerThumb_DragStarting;
                ((global::Microsoft.UI.Xaml.UIElement)element121).Tapped += this.StickerThumb_Tapped;
                ((global::Microsoft.UI.Xaml.UIElement)element121).DoubleTapped += this.StickerThumb_DoubleTapped;
                ((global::Microsoft.UI.Xaml.UIElement)element121).RightTapped += this.StickerThumb_RightTapped;
                ((global::Microsoft.UI.Xaml.UIElement)element121).PointerEntered += this.StickerThumb_PointerEntered;
                ((global::Microsoft.UI.Xaml.UIElement)element121).PointerExited += this.StickerThumb_PointerExited;
            }
            break;
        case 122:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyout element122 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)element122).Opening += this.StickerContextFlyout_Opening;
            }
            break;
        case 123:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element123 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element123).Click += this.RenameStickerContext_Click;
            }
            break;
        case 124:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element124 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element124).Click += this.SaveStickerAsFenralinContext_Click;
            }
            break;
        case 125:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element125).Click += this.RetraceCutPathContext_Click;
            }
            break;
        case 126:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element126 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element126).Click += this.MoveStickerToGroupContext_Click;
            }
            break;
        case 127:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element127 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element127).Click += this.RemoveStickerContext_Click;
            }
            break;
        case 128:
            {
                global::Microsoft.UI.Xaml.Controls.Image element128 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                global::Microsoft.UI.Xaml.FrameworkElement element128Base = (global::Microsoft.UI.Xaml.FrameworkElement)element128;
                element128Base.Loaded += this.LibraryThumbnail_Loaded;
                element128Base.Unloaded += this.LibraryThumbnail_Unloaded;
            }
            break;
        case 129:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element129 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element129).Click += this.RenameGroupContext_Click;
            }
            break;
        case 130:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element130 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element130).Click += this.SaveGroupAsLibrary_Click;
            }
            break;
        case 131:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element131 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element131).Click += this.RemoveGroupContext_Click;
            }
            break;
        case 137:
            {
                global::Microsoft.UI.Xaml.Controls.Button element137 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element137).Click += this.ImportFolder_Click;
            }
            break;
        case 138:
            {
                global::Microsoft.UI.Xaml.Controls.Button element138 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)element138).Click += this.ImportImages_Click;
            }
            break;
        case 142:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element142 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element142).Click += this.ImportFolder_Click;
            }
            break;
        case 143:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element143 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element143).Click += this.ImportImages_Click;
            }
            break;
        case 144:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element144 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element144).Click += this.NewGroup_Click;
            }
            break;
        case 145:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element145 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element145).Click += this.ImportLibrary_Click;
            }
            break;
        case 146:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element146 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element146).Click += this.SaveLibrary_Click;
            }
            break;
        case 147:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element147 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element147).Click += this.ClearLibrary_Click;
            }
            break;
        case 148:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element148 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element148).Click += this.ImportLibrary_Click;
            }
            break;
        case 149:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element149 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element149).Click += this.RevealLibraryLocation_Click;
            }
            break;
        case 151:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element151 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element151).Click += this.HelpManual_Click;
            }
            break;
        case 152:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element152 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element152).Click += this.HelpNews_Click;
            }
            break;
        case 153:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element153 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element153).Click += this.HelpSupport_Click;
            }
            break;
        case 154:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element154 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element154).Click += this.About_Click;
            }
            break;
        case 155:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element155 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element155).Click += this.ZoomIn_Click;
            }
            break;
        case 156:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element156 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element156).Click += this.ZoomOut_Click;
            }
            break;
        case 157:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element157 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element157).Click += this.Fit_Click;
            }
            break;
        case 158:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element158 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element158).Click += this.FitSelection_Click;
            }
            break;
        case 159:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element159 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element159).Click += this.ActualSize_Click;
            }
            break;
        case 165:
            {
                global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem element165 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element165).Click += this.LandscapeToggle_Click;
            }
            break;
        case 166:
            {
                this.ShowToolbarLabelsMenuItem = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.ShowToolbarLabelsMenuItem).Click += this.ShowToolbarLabelsMenu_Click;
            }
            break;
        case 168:
            {
                this.MenuUndo = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuUndo).Click += this.Undo_Click;
            }
            break;
        case 169:
            {
                this.MenuRedo = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuRedo).Click += this.Redo_Click;
            }
            break;
        case 170:
            {
                this.MenuCopy = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuCopy).Click += this.CopySelected_Click;
            }
            break;
        case 171:
            {
                this.MenuPaste = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuPaste).Click += this.PastePlacement_Click;
            }
            break;
        case 172:
            {
                this.MenuDuplicate = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuDuplicate).Click += this.DuplicateSelected_Click;
            }
            break;
        case 173:
            {
                this.MenuDelete = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuDelete).Click += this.RemoveSelected_Click;
            }
            break;
        case 174:
            {
                this.MenuSelectAll = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuSelectAll).Click += this.SelectAll_Click;
            }
            break;
        case 175:
            {
                this.MenuDeselectAll = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuDeselectAll).Click += this.DeselectAll_Click;
            }
            break;
        case 176:
            {
                this.MenuAutoPack = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuAutoPack).Click += this.AutoPackSheet_Click;
            }
            break;
        case 177:
            {
                this.MenuShufflePack = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuShufflePack).Click += this.ShufflePackSheet_Click;
            }
            break;
        case 178:
            {
                this.MenuMoveForward = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuMoveForward).Click += this.BringForward_Click;
            }
            break;
        case 179:
            {
                this.MenuMoveBackward = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuMoveBackward).Click += this.SendBackward_Click;
            }
            break;
        case 180:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element180 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element180).Click += this.NewSession_Click;
            }
            break;
        case 181:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element181 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element181).Click += this.OpenSession_Click;
            }
            break;
        case 182:
            {
                this.OpenRecentMenu = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>(target);
            }
            break;
        case 183:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element183 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element183).Click += this.BulkPrint_Click;
            }
            break;
        case 184:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element184 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element184).Click += this.SaveSession_Click;
            }
            break;
        case 185:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element185 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element185).Click += this.SaveAsSession_Click;
            }
            break;
        case 186:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element186 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element186).Click += this.SaveAsTemplate_Click;
            }
            break;
        case 187:
            {
                this.MenuExportPng = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuExportPng).Click += this.ExportPng_Click;
            }
            break;
        case 188:
            {
                this.MenuExportPdf = global::WinRT.CastExtensions.As<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MenuExportPdf).Click += this.ExportPdf_Click;
            }
            break;
        case 189:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element189 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element189).Click += this.ExportDebug_Click;
            }
            break;
        case 190:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element190 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element190).Click += this.Settings_Click;
            }
            break;
        case 191:
            {
                global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element191 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)element191).Click += this.Exit_Click;
            }
            break;
        }
        this._contentLoaded = true;
    }
}
