// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Views/InspectorView.xaml.
namespace BriroLia.Views
{
    partial class InspectorView : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer InspectorScroll;
        private global::Microsoft.UI.Xaml.Controls.Border SectionDropBar;
        private global::BriroLia.Controls.InspectorContextHeader ContextHeader;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SinglePlacementPanel;
        private global::BriroLia.Controls.CompactNumericField PositionXField;
        private global::BriroLia.Controls.CompactNumericField PositionYField;
        private global::BriroLia.Controls.CompactNumericField RotationField;
        private global::BriroLia.Controls.CompactNumericField ScaleField;
        private global::Microsoft.UI.Xaml.Controls.NumberBox StrokeWidthBox;
        private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton LockAspectToggle;
        private global::Microsoft.UI.Xaml.Controls.Grid SingleOutlineHost;
        private global::Microsoft.UI.Xaml.Controls.StackPanel PeelTabHost;
        private global::Microsoft.UI.Xaml.Controls.StackPanel PeelTabSection;
        private global::Microsoft.UI.Xaml.Controls.TextBlock PeelTabHint;
        private global::BriroLia.Controls.FenralinToggleSwitch PeelTabToggle;
        private global::Microsoft.UI.Xaml.Controls.Button KissCutButton;
        private global::Microsoft.UI.Xaml.Controls.Button PerfCutButton;
        private global::Microsoft.UI.Xaml.Controls.Button DieCutButton;
        private global::Microsoft.UI.Xaml.Controls.Button BakePathButton;
        private global::Microsoft.UI.Xaml.Controls.Button EditPathButton;
        private global::Microsoft.UI.Xaml.Controls.FontIcon EditPathIcon;
        private global::Microsoft.UI.Xaml.Controls.TextBlock EditPathLabel;
        private global::Microsoft.UI.Xaml.Controls.Button PathTypeTrace;
        private global::Microsoft.UI.Xaml.Controls.Button PathTypeSvg;
        private global::Microsoft.UI.Xaml.Controls.Button PathTypeRect;
        private global::Microsoft.UI.Xaml.Controls.Button PathTypeEllipse;
        private global::Microsoft.UI.Xaml.Controls.Button PathTypeShape;
        private global::BriroLia.Controls.FenralinToggleSwitch UnifiedOutlineToggle;
        private global::Microsoft.UI.Xaml.Controls.Button BorderAlignCentered;
        private global::Microsoft.UI.Xaml.Controls.Button BorderAlignOutside;
        private global::Microsoft.UI.Xaml.Controls.Button BorderAlignInside;
        private global::Microsoft.UI.Xaml.Controls.Button BorderAlignArtwork;
        private global::BriroLia.Controls.FenralinToggleSwitch CropRasterToggle;
        private global::Microsoft.UI.Xaml.Controls.ListView LayerList;
        private global::Microsoft.UI.Xaml.Controls.ListView PlacementList;
        private global::Microsoft.UI.Xaml.Controls.Border PlacementDropBar;
        private global::Microsoft.UI.Xaml.Controls.StackPanel LibraryStickerPanel;
        private global::Microsoft.UI.Xaml.Controls.Image LibraryStickerPreview;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryStickerFileName;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryStickerType;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryStickerPixels;
        private global::Microsoft.UI.Xaml.Controls.FontIcon LibraryStickerCutIcon;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LibraryStickerCutSummary;
        private global::Microsoft.UI.Xaml.Controls.StackPanel MultiSelectPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock DeleteMultiLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock MultiSelectCount;
        private global::Microsoft.UI.Xaml.Controls.StackPanel SheetSettingsPanel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CutPressureSummaryText;
        private global::Microsoft.UI.Xaml.Controls.Button BackgroundColorButton;
        private global::Microsoft.UI.Xaml.Controls.Grid BackgroundChooseRow;
        private global::Microsoft.UI.Xaml.Controls.Button BackgroundImageButton;
        private global::Microsoft.UI.Xaml.Controls.ComboBox BackgroundLibraryCombo;
        private global::Microsoft.UI.Xaml.Controls.Grid BackgroundOverrideRow;
        private global::Microsoft.UI.Xaml.Controls.Button BackgroundUseGlobalButton;
        private global::Microsoft.UI.Xaml.Controls.Button BackgroundClearButton;
        private global::Microsoft.UI.Xaml.Controls.Border BackgroundSwatch;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BackgroundSummaryTitle;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BackgroundSummarySubtitle;
        private global::Microsoft.UI.Xaml.Controls.ComboBox MediaOptionSelector;
        private global::Microsoft.UI.Xaml.Controls.Button EditMediaButton;
        private global::Microsoft.UI.Xaml.Controls.ListView SheetStickerList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SheetStickerCountText;
        private global::Microsoft.UI.Xaml.Controls.Border SheetDropBar;
        private global::Microsoft.UI.Xaml.Controls.Border LicenseBanner;
        private global::Microsoft.UI.Xaml.Controls.TextBlock LicenseBannerMessage;
        private global::Microsoft.UI.Xaml.Controls.Grid PrintButtonHost;
        private global::Microsoft.UI.Xaml.Controls.Border PrintButtonHoverFill;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CopiesValueText;
        private global::Microsoft.UI.Xaml.Controls.TextBox CopiesValueBox;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl PrintQueueList;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/InspectorView.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element2 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element2.Click += this.PlacementDuplicate_Click;
                }
                break;
            case 3:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element3 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element3.Click += this.PlacementToggleVisible_Click;
                }
                break;
            case 4:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element4 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element4.Click += this.PlacementDelete_Click;
                }
                break;
            case 5:
                this.InspectorScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 6:
                this.SectionDropBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 7:
                this.ContextHeader = global::WinRT.CastExtensions.As<global::BriroLia.Controls.InspectorContextHeader>(target);
                break;
            case 8:
                this.SinglePlacementPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                this.SinglePlacementPanel.DragOver += this.Section_DragOver;
                this.SinglePlacementPanel.DragLeave += this.Section_DragLeave;
                this.SinglePlacementPanel.Drop += this.Section_Drop;
                break;
            case 9:
                {
                    global::BriroLia.Controls.FenralinSection element9 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element9.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 10:
                this.RotationField = global::WinRT.CastExtensions.As<global::BriroLia.Controls.CompactNumericField>(target);
                this.RotationField.ValueCommitted += this.Rotation_ValueCommitted;
                break;
            case 11:
                this.LockAspectToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                break;
            case 12:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element12 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element12.Click += this.ResetTransform_Click;
                }
                break;
            case 13:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element13 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element13.Click += this.FitToSheet_Click;
                }
                break;
            case 14:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element14 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element14.Click += this.AlignLeft_Click;
                }
                break;
            case 15:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element15 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element15.Click += this.CenterHorizontal_Click;
                }
                break;
            case 16:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element16 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element16.Click += this.AlignRight_Click;
                }
                break;
            case 17:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element17 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element17.Click += this.AlignTop_Click;
                }
                break;
            case 18:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element18 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element18.Click += this.CenterVertical_Click;
                }
                break;
            case 19:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element19 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element19.Click += this.AlignBottom_Click;
                }
                break;
            case 20:
                {
                    global::BriroLia.Controls.FenralinSection element20 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element20.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 21:
                this.SingleOutlineHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 22:
                this.PeelTabHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 23:
                this.PeelTabSection = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 24:
                this.PeelTabHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 25:
                this.PeelTabToggle = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinToggleSwitch>(target);
                this.PeelTabToggle.Toggled += this.PeelTab_Toggled;
                break;
            case 26:
                this.KissCutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.KissCutButton.Click += this.KissCut_Click;
                break;
            case 27:
                this.PerfCutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PerfCutButton.Click += this.PerfCut_Click;
                break;
            case 28:
                this.DieCutButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.DieCutButton.Click += this.DieCut_Click;
                break;
            case 29:
                this.BakePathButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BakePathButton.Click += this.BakePath_Click;
                break;
            case 30:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element30 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element30.Click += this.UnionPaths_Click;
                }
                break;
            case 31:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element31 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element31.Click += this.SmoothPaths_Click;
                }
                break;
            case 32:
                this.EditPathButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.EditPathButton.Click += this.EditPath_Click;
                break;
            case 33:
                this.EditPathIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 34:
                this.EditPathLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 35:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element35 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element35.Click += this.AddTraceCutLayer_Click;
                }
                break;
            case 36:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element36 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element36.Click += this.AddSvgCutLayer_Click;
                }
                break;
            case 37:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element37 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element37.Click += this.AddDesignShapeCutLayer_Click;
                }
                break;
            case 38:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element38 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element38.Click += this.AddDrawPathCutLayer_Click;
                }
                break;
            case 39:
                this.PathTypeTrace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PathTypeTrace.Click += this.PathTypeTrace_Click;
                break;
            case 40:
                this.PathTypeSvg = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PathTypeSvg.Click += this.PathTypeSvg_Click;
                break;
            case 41:
                this.PathTypeRect = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PathTypeRect.Click += this.PathTypeRect_Click;
                break;
            case 42:
                this.PathTypeEllipse = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PathTypeEllipse.Click += this.PathTypeEllipse_Click;
                break;
            case 43:
                this.PathTypeShape = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.PathTypeShape.Click += this.PathTypeShape_Click;
                break;
            case 44:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element44 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element44.Click += this.AddTraceCutLayer_Click;
                }
                break;
            case 45:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element45 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element45.Click += this.AddSvgCutLayer_Click;
                }
                break;
            case 46:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element46 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element46.Click += this.AddDesignShapeCutLayer_Click;
                }
                break;
            case 47:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element47 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element47.Click += this.AddDrawPathCutLayer_Click;
                }
                break;
            case 48:
                this.UnifiedOutlineToggle = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinToggleSwitch>(target);
                this.UnifiedOutlineToggle.Toggled += this.UnifiedOutline_Toggled;
                break;
            case 49:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element49.Click += this.RemoveBackgroundLayer_Click;
                }
                break;
            case 50:
                {
                    global::BriroLia.Controls.FenralinSection element50 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element50.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 51:
                this.BorderAlignCentered = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BorderAlignCentered.Click += this.BorderAlignCentered_Click;
                break;
            case 52:
                this.BorderAlignOutside = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BorderAlignOutside.Click += this.BorderAlignOutside_Click;
                break;
            case 53:
                this.BorderAlignInside = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BorderAlignInside.Click += this.BorderAlignInside_Click;
                break;
            case 54:
                this.BorderAlignArtwork = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BorderAlignArtwork.Click += this.BorderAlignArtwork_Click;
                break;
            case 55:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element55.Click += this.PickStickerBorderColor_Click;
                }
                break;
            case 56:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element56 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element56.Click += this.PickStickerBackgroundFillColor_Click;
                }
                break;
            case 57:
                {
                    global::BriroLia.Controls.FenralinSection element57 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element57.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 58:
                this.CropRasterToggle = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinToggleSwitch>(target);
                this.CropRasterToggle.Toggled += this.CropRaster_Toggled;
                break;
            case 59:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element59 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element59.Click += this.ResetImageAdjust_Click;
                }
                break;
            case 60:
                {
                    global::BriroLia.Controls.FenralinSection element60 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element60.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 61:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    element61.Tapped += this.ImageLayer_Tapped;
                    element61.RightTapped += this.ImageLayer_RightTapped;
                }
                break;
            case 62:
                this.LayerList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                this.LayerList.SelectionChanged += this.Layer_SelectionChanged;
                this.LayerList.RightTapped += this.LayerList_RightTapped;
                break;
            case 63:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element63.Click += this.CutLayerToggleVisible_Click;
                }
                break;
            case 64:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element64 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element64.Click += this.DeleteCutLayer_Click;
                }
                break;
            case 65:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element65.Click += this.RemoveBackgroundLayer_Click;
                }
                break;
            case 66:
                {
                    global::BriroLia.Controls.FenralinSection element66 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element66.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 67:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element67.Click += this.AutoArrange_Click;
                }
                break;
            case 68:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element68.Click += this.SaveAsFenralin_Click;
                }
                break;
            case 69:
                this.PlacementList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                this.PlacementList.DragItemsStarting += this.Placement_DragItemsStarting;
                this.PlacementList.DragOver += this.Placement_DragOver;
                this.PlacementList.DragLeave += this.Placement_DragLeave;
                this.PlacementList.Drop += this.Placement_Drop;
                this.PlacementList.SelectionChanged += this.Placement_SelectionChanged;
                this.PlacementList.RightTapped += this.PlacementList_RightTapped;
                break;
            case 70:
                this.PlacementDropBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 71:
                this.LibraryStickerPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                this.LibraryStickerPanel.DragOver += this.Section_DragOver;
                this.LibraryStickerPanel.DragLeave += this.Section_DragLeave;
                this.LibraryStickerPanel.Drop += this.Section_Drop;
                break;
            case 72:
                {
                    global::BriroLia.Controls.FenralinSection element72 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element72.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 73:
                this.LibraryStickerPreview = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 74:
                this.LibraryStickerFileName = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 75:
                this.LibraryStickerType = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 76:
                this.LibraryStickerPixels = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 77:
                this.LibraryStickerCutIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                break;
            case 78:
                this.LibraryStickerCutSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 79:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element79.Click += this.PlaceSelectedSticker_Click;
                }
                break;
            case 80:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element80.Click += this.FillSheetWithSelectedSticker_Click;
                }
                break;
            case 81:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element81.Click += this.PlaceSelectedStickerFitted_Click;
                }
                break;
            case 82:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element82.Click += this.SplitSelectedSticker_Click;
                }
                break;
            case 83:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element83.Click += this.RenameLibrarySticker_Click;
                }
                break;
            case 84:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element84 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element84.Click += this.RemoveLibrarySticker_Click;
                }
                break;
            case 85:
                this.MultiSelectPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                this.MultiSelectPanel.DragOver += this.Section_DragOver;
                this.MultiSelectPanel.DragLeave += this.Section_DragLeave;
                this.MultiSelectPanel.Drop += this.Section_Drop;
                break;
            case 86:
                {
                    global::BriroLia.Controls.FenralinSection element86 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element86.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 87:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element87.Click += this.DeleteMultiSelected_Click;
                }
                break;
            case 88:
                this.DeleteMultiLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 89:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element89 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element89.Click += this.MultiAlignLeft_Click;
                }
                break;
            case 90:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element90.Click += this.MultiCenterHorizontal_Click;
                }
                break;
            case 91:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element91 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element91.Click += this.MultiAlignRight_Click;
                }
                break;
            case 92:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element92 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element92.Click += this.MultiAlignTop_Click;
                }
                break;
            case 93:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element93 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element93.Click += this.MultiCenterVertical_Click;
                }
                break;
            case 94:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element94 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element94.Click += this.MultiAlignBottom_Click;
                }
                break;
            case 95:
                this.MultiSelectCount = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 96:
                this.SheetSettingsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                this.SheetSettingsPanel.DragOver += this.Section_DragOver;
                this.SheetSettingsPanel.DragLeave += this.Section_DragLeave;
                this.SheetSettingsPanel.Drop += this.Section_Drop;
                break;
            case 97:
                {
                    global::BriroLia.Controls.FenralinSection element97 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element97.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 98:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element98 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element98.Click += this.ResetMaxSize_Click;
                }
                break;
            case 99:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element99 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element99.Click += this.ResetStickerGap_Click;
                }
                break;
            case 100:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element100 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element100.Click += this.AutoPack_Click;
                }
                break;
            case 101:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element101 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element101.Click += this.ShufflePack_Click;
                }
                break;
            case 102:
                {
                    global::BriroLia.Controls.FenralinSection element102 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element102.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 103:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element103 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element103.Click += this.ResetOvercutExtensionLength_Click;
                }
                break;
            case 104:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element104 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element104.Click += this.ResetOvercutExteriorCorners_Click;
                }
                break;
            case 105:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element105 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element105.Click += this.ResetPreferTopDownPerfCutting_Click;
                }
                break;
            case 106:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element106 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element106.Click += this.ResetDashSpace_Click;
                }
                break;
            case 107:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element107 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element107.Click += this.ResetDashLength_Click;
                }
                break;
            case 108:
                this.CutPressureSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 109:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element109 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element109.Click += this.OpenCutSettings_Click;
                }
                break;
            case 110:
                {
                    global::BriroLia.Controls.FenralinSection element110 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element110.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 111:
                this.BackgroundColorButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BackgroundColorButton.Click += this.PickBackgroundColor_Click;
                break;
            case 112:
                this.BackgroundChooseRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 113:
                this.BackgroundImageButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BackgroundImageButton.Click += this.PickBackgroundImage_Click;
                break;
            case 114:
                this.BackgroundLibraryCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                this.BackgroundLibraryCombo.SelectionChanged += this.BackgroundLibrary_SelectionChanged;
                break;
            case 115:
                this.BackgroundOverrideRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 116:
                this.BackgroundUseGlobalButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BackgroundUseGlobalButton.Click += this.UseGlobalBackground_Click;
                break;
            case 117:
                this.BackgroundClearButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.BackgroundClearButton.Click += this.ClearBackground_Click;
                break;
            case 118:
                this.BackgroundSwatch = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 119:
                this.BackgroundSummaryTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 120:
                this.BackgroundSummarySubtitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 121:
                {
                    global::BriroLia.Controls.FenralinSection element121 = global::WinRT.CastExtensions.As<global::BriroLia.Controls.FenralinSection>(target);
                    element121.SectionDragStarting += this.Section_DragStarting;
                }
                break;
            case 122:
                this.MediaOptionSelector = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                this.MediaOptionSelector.SelectionChanged += this.Media_SelectionChanged;
                break;
            case 123:
                this.EditMediaButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                this.EditMediaButton.Click += this.EditMedia_Click;
                break;
            case 124:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element124 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element124.Click += this.CreateDesign_Click;
                }
                break;
            case 125:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element125 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element125.Click += this.AutoArrange_Click;
                }
                break;
            case 126:
                this.SheetStickerList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                this.SheetStickerList.DragItemsStarting += this.Placement_DragItemsStarting;
                this.SheetStickerList.DragOver += this.Placement_DragOver;
                this.SheetStickerList.DragLeave += this.Placement_DragLeave;
                this.SheetStickerList.Drop += this.Placement_Drop;
                this.SheetStickerList.SelectionChanged += this.Placement_SelectionChanged;
                this.SheetStickerList.RightTapped += this.PlacementList_RightTapped;
                break;
            case 127:
                this.SheetStickerCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 128:
                this.SheetDropBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 129:
                this.LicenseBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 130:
                this.LicenseBannerMessage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 131:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element131 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    element131.Click += this.BuyLicense_Click;
                }
                break;
            case 132:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element132 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    element132.Tapped += this.DeviceStatus_Tapped;
                }
                break;
            case 133:
                this.PrintButtonHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                this.PrintButtonHost.PointerEntered += this.PrintButtonHost_PointerEntered;
                this.PrintButtonHost.PointerExited += this.PrintButtonHost_PointerExited;
                break;
            case 134:
                this.PrintButtonHoverFill = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 135:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element135 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element135.Click += this.Print_Click;
                }
                break;
            case 136:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element136 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element136.Click += this.OpenPrintHistory_Click;
                }
                break;
            case 137:
                {
                    global::Microsoft.UI.Xaml.Controls.Primitives.RepeatButton element137 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.RepeatButton>(target);
                    element137.Click += this.CopiesDecrease_Click;
                }
                break;
            case 138:
                this.CopiesValueText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                this.CopiesValueText.Tapped += this.CopiesValue_Tapped;
                break;
            case 139:
                this.CopiesValueBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.CopiesValueBox.LostFocus += this.CopiesValueBox_LostFocus;
                this.CopiesValueBox.KeyDown += this.CopiesValueBox_KeyDown;
                break;
            case 140:
                {
                    global::Microsoft.UI.Xaml.Controls.Primitives.RepeatButton element140 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.RepeatButton>(target);
                    element140.Click += this.CopiesIncrease_Click;
                }
                break;
            case 141:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element141 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    element141.Click += this.PrintQueueMore_Click;
                }
                break;
            case 142:
                this.PrintQueueList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 143:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element143 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element143.Click += this.PrintQueueJob_Click;
                }
                break;
            case 144:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element144 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element144.Click += this.PrintQueueReprint_Click;
                }
                break;
            case 145:
                {
                    global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem element145 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
                    element145.Click += this.OpenPrintHistory_Click;
                }
                break;
            case 146:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element146 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element146.Click += this.PrintQueueReprint_Click;
                }
                break;
            case 147:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element147 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    element147.Click += this.PrintQueueRemove_Click;
                }
                break;
            case 148:
                {
                    global::Microsoft.UI.Xaml.Controls.HyperlinkButton element148 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                    element148.Click += this.ClearFinishedJobs_Click;
                }
                break;
            case 149:
                this.PositionXField = global::WinRT.CastExtensions.As<global::BriroLia.Controls.CompactNumericField>(target);
                this.PositionXField.ValueCommitted += this.PositionX_ValueCommitted;
                break;
            case 150:
                this.PositionYField = global::WinRT.CastExtensions.As<global::BriroLia.Controls.CompactNumericField>(target);
                this.PositionYField.ValueCommitted += this.PositionY_ValueCommitted;
                break;
            case 151:
                this.ScaleField = global::WinRT.CastExtensions.As<global::BriroLia.Controls.CompactNumericField>(target);
                this.ScaleField.ValueCommitted += this.Scale_ValueCommitted;
                break;
            case 152:
                this.StrokeWidthBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                this.StrokeWidthBox.ValueChanged += this.StrokeWidth_ValueChanged;
                break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
