namespace BriroLia.Views
{
    public sealed partial class InspectorView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class InspectorView_obj1_Bindings:
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IInspectorView_Bindings
        {
            private partial class InspectorView_obj1_BindingsTracking
            {
                /// <summary>
                /// PropertyChanged_State
                /// </summary>
                public void PropertyChanged_State(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    InspectorView_obj1_Bindings bindings;
                    bindings = this.TryGetBindingObject();

                    if (null != bindings)
                    {
                        string propName = e.PropertyName;

                        global::BriroLia.AppState data = sender as global::BriroLia.AppState;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (null != data)
                            {
                                bindings.Update_State_VocabStickersSectionTitle(data.VocabStickersSectionTitle, DATA_CHANGED);
                                bindings.Update_State_CutControlsVisibility(data.CutControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_LayoutUnlockedVisibility(data.LayoutUnlockedVisibility, DATA_CHANGED);
                                bindings.Update_State_PackingVisibility(data.PackingVisibility, DATA_CHANGED);
                                bindings.Update_State_PackAllowsRotation(data.PackAllowsRotation, DATA_CHANGED);
                                bindings.Update_State_PackMaxStickerSizeMinDisplay(data.PackMaxStickerSizeMinDisplay, DATA_CHANGED);
                                bindings.Update_State_PackMaxStickerSizeMaxDisplay(data.PackMaxStickerSizeMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_PackMaxStickerSizeSmallChangeDisplay(data.PackMaxStickerSizeSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_PackMaxStickerSizeDisplay(data.PackMaxStickerSizeDisplay, DATA_CHANGED);
                                bindings.Update_State_PackMaxStickerSizeSuffix(data.PackMaxStickerSizeSuffix, DATA_CHANGED);
                                bindings.Update_State_StickerGapMinDisplay(data.StickerGapMinDisplay, DATA_CHANGED);
                                bindings.Update_State_StickerGapMaxDisplay(data.StickerGapMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_StickerGapSmallChangeDisplay(data.StickerGapSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_StickerGapDisplay(data.StickerGapDisplay, DATA_CHANGED);
                                bindings.Update_State_StickerGapSuffix(data.StickerGapSuffix, DATA_CHANGED);
                                bindings.Update_State_PackingStatusText(data.PackingStatusText, DATA_CHANGED);
                                bindings.Update_State_PackingControlsEnabled(data.PackingControlsEnabled, DATA_CHANGED);
                                bindings.Update_State_PackActionLabel(data.PackActionLabel, DATA_CHANGED);
                                bindings.Update_State_OvercutExtensionMinDisplay(data.OvercutExtensionMinDisplay, DATA_CHANGED);
                                bindings.Update_State_OvercutExtensionMaxDisplay(data.OvercutExtensionMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_OvercutExtensionSmallChangeDisplay(data.OvercutExtensionSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_OvercutExtensionDisplay(data.OvercutExtensionDisplay, DATA_CHANGED);
                                bindings.Update_State_OvercutExtensionSuffix(data.OvercutExtensionSuffix, DATA_CHANGED);
                                bindings.Update_State_OvercutExteriorCorners(data.OvercutExteriorCorners, DATA_CHANGED);
                                bindings.Update_State_PreferTopDownPerfCutting(data.PreferTopDownPerfCutting, DATA_CHANGED);
                                bindings.Update_State_PerfDashSpacingMinDisplay(data.PerfDashSpacingMinDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashSpacingMaxDisplay(data.PerfDashSpacingMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashSpacingSmallChangeDisplay(data.PerfDashSpacingSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashSpacingDisplay(data.PerfDashSpacingDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashSpacingSuffix(data.PerfDashSpacingSuffix, DATA_CHANGED);
                                bindings.Update_State_PerfDashLengthMinDisplay(data.PerfDashLengthMinDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashLengthMaxDisplay(data.PerfDashLengthMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashLengthSmallChangeDisplay(data.PerfDashLengthSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashLengthDisplay(data.PerfDashLengthDisplay, DATA_CHANGED);
                                bindings.Update_State_PerfDashLengthSuffix(data.PerfDashLengthSuffix, DATA_CHANGED);
                                bindings.Update_State_BackgroundLibrary(data.BackgroundLibrary, DATA_CHANGED);
                                bindings.Update_State_VocabNoneOnSheet(data.VocabNoneOnSheet, DATA_CHANGED);
                                bindings.Update_State_SheetEmptyVisibility(data.SheetEmptyVisibility, DATA_CHANGED);
                                bindings.Update_State_SheetHasPlacementsVisibility(data.SheetHasPlacementsVisibility, DATA_CHANGED);
                                bindings.Update_State_SheetHasPlacementsUnlockedVisibility(data.SheetHasPlacementsUnlockedVisibility, DATA_CHANGED);
                                bindings.Update_State_PlacementsTopFirst(data.PlacementsTopFirst, DATA_CHANGED);
                                bindings.Update_State_SelectedPlacement(data.SelectedPlacement, DATA_CHANGED);
                                bindings.Update_State_MediaOptions(data.MediaOptions, DATA_CHANGED);
                                bindings.Update_State_SelectedMediaOption(data.SelectedMediaOption, DATA_CHANGED);
                                bindings.Update_State_AlignControlsVisibility(data.AlignControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_SplitStickerVisibility(data.SplitStickerVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerName(data.SelectedStickerName, DATA_CHANGED);
                                bindings.Update_State_SelectedCutPathControlsVisibility(data.SelectedCutPathControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_TransformFieldsUnlocked(data.TransformFieldsUnlocked, DATA_CHANGED);
                                bindings.Update_State_SelectedRotationDisplay(data.SelectedRotationDisplay, DATA_CHANGED);
                                bindings.Update_State_LockAspectRatio(data.LockAspectRatio, DATA_CHANGED);
                                bindings.Update_State_LockAspectToggleVisibility(data.LockAspectToggleVisibility, DATA_CHANGED);
                                bindings.Update_State_LockAspectGlyph(data.LockAspectGlyph, DATA_CHANGED);
                                bindings.Update_State_SelectedWSuffix(data.SelectedWSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedWDisplay(data.SelectedWDisplay, DATA_CHANGED);
                                bindings.Update_State_TransformSmallChangeDisplay(data.TransformSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_TransformSizeMaxDisplay(data.TransformSizeMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedHSuffix(data.SelectedHSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedHDisplay(data.SelectedHDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedXSuffix(data.SelectedXSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedXDisplay(data.SelectedXDisplay, DATA_CHANGED);
                                bindings.Update_State_TransformMinDisplay(data.TransformMinDisplay, DATA_CHANGED);
                                bindings.Update_State_TransformMaxDisplay(data.TransformMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedYSuffix(data.SelectedYSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedYDisplay(data.SelectedYDisplay, DATA_CHANGED);
                                bindings.Update_State_UnifiedOutlineRowVisibility(data.UnifiedOutlineRowVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectCutLayerHintVisibility(data.SelectCutLayerHintVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerControlsVisibility(data.SelectedCutLayerControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedShapeControlsVisibility(data.SelectedShapeControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedSingleOutlineVisibility(data.SelectedSingleOutlineVisibility, DATA_CHANGED);
                                bindings.Update_State_PathEditingVisibility(data.PathEditingVisibility, DATA_CHANGED);
                                bindings.Update_State_MarginPreviewWarningVisibility(data.MarginPreviewWarningVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabLateralOffsetMinDisplay(data.SelectedPeelTabLateralOffsetMinDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabLateralOffsetMaxDisplay(data.SelectedPeelTabLateralOffsetMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabLateralOffsetSmallChangeDisplay(data.SelectedPeelTabLateralOffsetSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabLateralOffsetDisplay(data.SelectedPeelTabLateralOffsetDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabLateralOffsetSuffix(data.SelectedPeelTabLateralOffsetSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabRadiusMinDisplay(data.SelectedPeelTabRadiusMinDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabRadiusMaxDisplay(data.SelectedPeelTabRadiusMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabSmallChangeDisplay(data.SelectedPeelTabSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabRadiusDisplay(data.SelectedPeelTabRadiusDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabRadiusSuffix(data.SelectedPeelTabRadiusSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedPeelTabEnabled(data.SelectedPeelTabEnabled, DATA_CHANGED);
                                bindings.Update_State_CanBakeCutLayerMargin(data.CanBakeCutLayerMargin, DATA_CHANGED);
                                bindings.Update_State_CanUnionCutLayers(data.CanUnionCutLayers, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerCornerRadiusMinDisplay(data.SelectedCutLayerCornerRadiusMinDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerCornerRadiusMaxDisplay(data.SelectedCutLayerCornerRadiusMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerCornerRadiusSmallChangeDisplay(data.SelectedCutLayerCornerRadiusSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerCornerRadiusDisplay(data.SelectedCutLayerCornerRadiusDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerCornerRadiusSuffix(data.SelectedCutLayerCornerRadiusSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerMarginMinDisplay(data.SelectedCutLayerMarginMinDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerMarginMaxDisplay(data.SelectedCutLayerMarginMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerMarginSmallChangeDisplay(data.SelectedCutLayerMarginSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerMarginDisplay(data.SelectedCutLayerMarginDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayerMarginSuffix(data.SelectedCutLayerMarginSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedMergeSingleOutline(data.SelectedMergeSingleOutline, DATA_CHANGED);
                                bindings.Update_State_SelectedPolygonControlsVisibility(data.SelectedPolygonControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedStarControlsVisibility(data.SelectedStarControlsVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedShapeInnerRatioPercent(data.SelectedShapeInnerRatioPercent, DATA_CHANGED);
                                bindings.Update_State_SelectedShapePoints(data.SelectedShapePoints, DATA_CHANGED);
                                bindings.Update_State_SelectedShapeSides(data.SelectedShapeSides, DATA_CHANGED);
                                bindings.Update_State_SelectedUnifiedOutline(data.SelectedUnifiedOutline, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustSvgHintVisibility(data.ImageAdjustSvgHintVisibility, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustVisibility(data.ImageAdjustVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderBleedVisibility(data.SelectedStickerBorderBleedVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderBleed(data.SelectedStickerBorderBleed, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderColorEnabled(data.SelectedStickerBorderColorEnabled, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderColorBrush(data.SelectedStickerBorderColorBrush, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderWidthMinDisplay(data.SelectedStickerBorderWidthMinDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderWidthMaxDisplay(data.SelectedStickerBorderWidthMaxDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderWidthSmallChangeDisplay(data.SelectedStickerBorderWidthSmallChangeDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderWidthDisplay(data.SelectedStickerBorderWidthDisplay, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBorderWidthSuffix(data.SelectedStickerBorderWidthSuffix, DATA_CHANGED);
                                bindings.Update_State_SelectedCropRasterVisibility(data.SelectedCropRasterVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBackgroundFillEnabled(data.SelectedStickerBackgroundFillEnabled, DATA_CHANGED);
                                bindings.Update_State_SelectedStickerBackgroundFillBrush(data.SelectedStickerBackgroundFillBrush, DATA_CHANGED);
                                bindings.Update_State_SelectedCropRasterToCutLine(data.SelectedCropRasterToCutLine, DATA_CHANGED);
                                bindings.Update_State_HasImageAdjustPreview(data.HasImageAdjustPreview, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustHue(data.ImageAdjustHue, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustContrast(data.ImageAdjustContrast, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustBrightness(data.ImageAdjustBrightness, DATA_CHANGED);
                                bindings.Update_State_ImageAdjustSaturation(data.ImageAdjustSaturation, DATA_CHANGED);
                                bindings.Update_State_ImageLayerSelectedBackground(data.ImageLayerSelectedBackground, DATA_CHANGED);
                                bindings.Update_State_ActiveStickerVisibility(data.ActiveStickerVisibility, DATA_CHANGED);
                                bindings.Update_State_SelectedCutLayers(data.SelectedCutLayers, DATA_CHANGED);
                                bindings.Update_State_ActiveStickerName(data.ActiveStickerName, DATA_CHANGED);
                                bindings.Update_State_ActiveStickerArtSubtitle(data.ActiveStickerArtSubtitle, DATA_CHANGED);
                                bindings.Update_State_PrintButtonOpacity(data.PrintButtonOpacity, DATA_CHANGED);
                                bindings.Update_State_LicenseBannerVisibility(data.LicenseBannerVisibility, DATA_CHANGED);
                                bindings.Update_State_PrintQueueVisibility(data.PrintQueueVisibility, DATA_CHANGED);
                                bindings.Update_State_PrinterStatusText(data.PrinterStatusText, DATA_CHANGED);
                                bindings.Update_State_PrinterStatusVisibility(data.PrinterStatusVisibility, DATA_CHANGED);
                                bindings.Update_State_PrintQueueMoreText(data.PrintQueueMoreText, DATA_CHANGED);
                                bindings.Update_State_PrintQueueMoreVisibility(data.PrintQueueMoreVisibility, DATA_CHANGED);
                                bindings.Update_State_VisiblePrintQueue(data.VisiblePrintQueue, DATA_CHANGED);
                                bindings.Update_State_ClearFinishedPrintJobsVisibility(data.ClearFinishedPrintJobsVisibility, DATA_CHANGED);
                                bindings.Update_State_LicenseBannerMessage(data.LicenseBannerMessage, DATA_CHANGED);
                                bindings.Update_State_LicenseActionText(data.LicenseActionText, DATA_CHANGED);
                                bindings.Update_State_PrinterStatusLine1(data.PrinterStatusLine1, DATA_CHANGED);
                                bindings.Update_State_DeviceIndicatorBrush(data.DeviceIndicatorBrush, DATA_CHANGED);
                                bindings.Update_State_PrinterStatusLine2(data.PrinterStatusLine2, DATA_CHANGED);
                                bindings.Update_State_CanPrint(data.CanPrint, DATA_CHANGED);
                                bindings.Update_State_PrintCopies(data.PrintCopies, DATA_CHANGED);
                                bindings.Update_State_PrintActionTitle(data.PrintActionTitle, DATA_CHANGED);
                            }
                            return;
                        }
                        switch (propName)
                        {
                            case "VocabStickersSectionTitle":
                                if (null != data) 
                                {
                                    bindings.Update_State_VocabStickersSectionTitle(data.VocabStickersSectionTitle, DATA_CHANGED);
                                }
                                break;
                            case "CutControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_CutControlsVisibility(data.CutControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "LayoutUnlockedVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_LayoutUnlockedVisibility(data.LayoutUnlockedVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PackingVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackingVisibility(data.PackingVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PackAllowsRotation":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackAllowsRotation(data.PackAllowsRotation, DATA_CHANGED);
                                }
                                break;
                            case "PackMaxStickerSizeMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackMaxStickerSizeMinDisplay(data.PackMaxStickerSizeMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PackMaxStickerSizeMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackMaxStickerSizeMaxDisplay(data.PackMaxStickerSizeMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PackMaxStickerSizeSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackMaxStickerSizeSmallChangeDisplay(data.PackMaxStickerSizeSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PackMaxStickerSizeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackMaxStickerSizeDisplay(data.PackMaxStickerSizeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PackMaxStickerSizeSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackMaxStickerSizeSuffix(data.PackMaxStickerSizeSuffix, DATA_CHANGED);
                                }
                                break;
                            case "StickerGapMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_StickerGapMinDisplay(data.StickerGapMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "StickerGapMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_StickerGapMaxDisplay(data.StickerGapMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "StickerGapSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_StickerGapSmallChangeDisplay(data.StickerGapSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "StickerGapDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_StickerGapDisplay(data.StickerGapDisplay, DATA_CHANGED);
                                }
                                break;
                            case "StickerGapSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_StickerGapSuffix(data.StickerGapSuffix, DATA_CHANGED);
                                }
                                break;
                            case "PackingStatusText":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackingStatusText(data.PackingStatusText, DATA_CHANGED);
                                }
                                break;
                            case "PackingControlsEnabled":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackingControlsEnabled(data.PackingControlsEnabled, DATA_CHANGED);
                                }
                                break;
                            case "PackActionLabel":
                                if (null != data) 
                                {
                                    bindings.Update_State_PackActionLabel(data.PackActionLabel, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExtensionMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExtensionMinDisplay(data.OvercutExtensionMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExtensionMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExtensionMaxDisplay(data.OvercutExtensionMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExtensionSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExtensionSmallChangeDisplay(data.OvercutExtensionSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExtensionDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExtensionDisplay(data.OvercutExtensionDisplay, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExtensionSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExtensionSuffix(data.OvercutExtensionSuffix, DATA_CHANGED);
                                }
                                break;
                            case "OvercutExteriorCorners":
                                if (null != data) 
                                {
                                    bindings.Update_State_OvercutExteriorCorners(data.OvercutExteriorCorners, DATA_CHANGED);
                                }
                                break;
                            case "PreferTopDownPerfCutting":
                                if (null != data) 
                                {
                                    bindings.Update_State_PreferTopDownPerfCutting(data.PreferTopDownPerfCutting, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashSpacingMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashSpacingMinDisplay(data.PerfDashSpacingMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashSpacingMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashSpacingMaxDisplay(data.PerfDashSpacingMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashSpacingSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashSpacingSmallChangeDisplay(data.PerfDashSpacingSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashSpacingDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashSpacingDisplay(data.PerfDashSpacingDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashSpacingSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashSpacingSuffix(data.PerfDashSpacingSuffix, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashLengthMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashLengthMinDisplay(data.PerfDashLengthMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashLengthMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashLengthMaxDisplay(data.PerfDashLengthMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashLengthSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashLengthSmallChangeDisplay(data.PerfDashLengthSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashLengthDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashLengthDisplay(data.PerfDashLengthDisplay, DATA_CHANGED);
                                }
                                break;
                            case "PerfDashLengthSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_PerfDashLengthSuffix(data.PerfDashLengthSuffix, DATA_CHANGED);
                                }
                                break;
                            case "BackgroundLibrary":
                                if (null != data) 
                                {
                                    bindings.Update_State_BackgroundLibrary(data.BackgroundLibrary, DATA_CHANGED);
                                }
                                break;
                            case "VocabNoneOnSheet":
                                if (null != data) 
                                {
                                    bindings.Update_State_VocabNoneOnSheet(data.VocabNoneOnSheet, DATA_CHANGED);
                                }
                                break;
                            case "SheetEmptyVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SheetEmptyVisibility(data.SheetEmptyVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SheetHasPlacementsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SheetHasPlacementsVisibility(data.SheetHasPlacementsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SheetHasPlacementsUnlockedVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SheetHasPlacementsUnlockedVisibility(data.SheetHasPlacementsUnlockedVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PlacementsTopFirst":
                                if (null != data) 
                                {
                                    bindings.Update_State_PlacementsTopFirst(data.PlacementsTopFirst, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPlacement":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPlacement(data.SelectedPlacement, DATA_CHANGED);
                                }
                                break;
                            case "MediaOptions":
                                if (null != data) 
                                {
                                    bindings.Update_State_MediaOptions(data.MediaOptions, DATA_CHANGED);
                                }
                                break;
                            case "SelectedMediaOption":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedMediaOption(data.SelectedMediaOption, DATA_CHANGED);
                                }
                                break;
                            case "AlignControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_AlignControlsVisibility(data.AlignControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SplitStickerVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SplitStickerVisibility(data.SplitStickerVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerName":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerName(data.SelectedStickerName, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutPathControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutPathControlsVisibility(data.SelectedCutPathControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "TransformFieldsUnlocked":
                                if (null != data) 
                                {
                                    bindings.Update_State_TransformFieldsUnlocked(data.TransformFieldsUnlocked, DATA_CHANGED);
                                }
                                break;
                            case "SelectedRotationDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedRotationDisplay(data.SelectedRotationDisplay, DATA_CHANGED);
                                }
                                break;
                            case "LockAspectRatio":
                                if (null != data) 
                                {
                                    bindings.Update_State_LockAspectRatio(data.LockAspectRatio, DATA_CHANGED);
                                }
                                break;
                            case "LockAspectToggleVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_LockAspectToggleVisibility(data.LockAspectToggleVisibility, DATA_CHANGED);
                                }
                                break;
                            case "LockAspectGlyph":
                                if (null != data) 
                                {
                                    bindings.Update_State_LockAspectGlyph(data.LockAspectGlyph, DATA_CHANGED);
                                }
                                break;
                            case "SelectedWSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedWSuffix(data.SelectedWSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedWDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedWDisplay(data.SelectedWDisplay, DATA_CHANGED);
                                }
                                break;
                            case "TransformSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_TransformSmallChangeDisplay(data.TransformSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "TransformSizeMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_TransformSizeMaxDisplay(data.TransformSizeMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedHSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedHSuffix(data.SelectedHSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedHDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedHDisplay(data.SelectedHDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedXSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedXSuffix(data.SelectedXSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedXDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedXDisplay(data.SelectedXDisplay, DATA_CHANGED);
                                }
                                break;
                            case "TransformMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_TransformMinDisplay(data.TransformMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "TransformMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_TransformMaxDisplay(data.TransformMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedYSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedYSuffix(data.SelectedYSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedYDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedYDisplay(data.SelectedYDisplay, DATA_CHANGED);
                                }
                                break;
                            case "UnifiedOutlineRowVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_UnifiedOutlineRowVisibility(data.UnifiedOutlineRowVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectCutLayerHintVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectCutLayerHintVisibility(data.SelectCutLayerHintVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerControlsVisibility(data.SelectedCutLayerControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedShapeControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedShapeControlsVisibility(data.SelectedShapeControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedSingleOutlineVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedSingleOutlineVisibility(data.SelectedSingleOutlineVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PathEditingVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_PathEditingVisibility(data.PathEditingVisibility, DATA_CHANGED);
                                }
                                break;
                            case "MarginPreviewWarningVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_MarginPreviewWarningVisibility(data.MarginPreviewWarningVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabLateralOffsetMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabLateralOffsetMinDisplay(data.SelectedPeelTabLateralOffsetMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabLateralOffsetMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabLateralOffsetMaxDisplay(data.SelectedPeelTabLateralOffsetMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabLateralOffsetSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabLateralOffsetSmallChangeDisplay(data.SelectedPeelTabLateralOffsetSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabLateralOffsetDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabLateralOffsetDisplay(data.SelectedPeelTabLateralOffsetDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabLateralOffsetSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabLateralOffsetSuffix(data.SelectedPeelTabLateralOffsetSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabRadiusMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabRadiusMinDisplay(data.SelectedPeelTabRadiusMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabRadiusMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabRadiusMaxDisplay(data.SelectedPeelTabRadiusMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabSmallChangeDisplay(data.SelectedPeelTabSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabRadiusDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabRadiusDisplay(data.SelectedPeelTabRadiusDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabRadiusSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabRadiusSuffix(data.SelectedPeelTabRadiusSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPeelTabEnabled":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPeelTabEnabled(data.SelectedPeelTabEnabled, DATA_CHANGED);
                                }
                                break;
                            case "CanBakeCutLayerMargin":
                                if (null != data) 
                                {
                                    bindings.Update_State_CanBakeCutLayerMargin(data.CanBakeCutLayerMargin, DATA_CHANGED);
                                }
                                break;
                            case "CanUnionCutLayers":
                                if (null != data) 
                                {
                                    bindings.Update_State_CanUnionCutLayers(data.CanUnionCutLayers, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerCornerRadiusMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerCornerRadiusMinDisplay(data.SelectedCutLayerCornerRadiusMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerCornerRadiusMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerCornerRadiusMaxDisplay(data.SelectedCutLayerCornerRadiusMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerCornerRadiusSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerCornerRadiusSmallChangeDisplay(data.SelectedCutLayerCornerRadiusSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerCornerRadiusDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerCornerRadiusDisplay(data.SelectedCutLayerCornerRadiusDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerCornerRadiusSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerCornerRadiusSuffix(data.SelectedCutLayerCornerRadiusSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerMarginMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerMarginMinDisplay(data.SelectedCutLayerMarginMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerMarginMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerMarginMaxDisplay(data.SelectedCutLayerMarginMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerMarginSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerMarginSmallChangeDisplay(data.SelectedCutLayerMarginSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerMarginDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerMarginDisplay(data.SelectedCutLayerMarginDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayerMarginSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayerMarginSuffix(data.SelectedCutLayerMarginSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedMergeSingleOutline":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedMergeSingleOutline(data.SelectedMergeSingleOutline, DATA_CHANGED);
                                }
                                break;
                            case "SelectedPolygonControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedPolygonControlsVisibility(data.SelectedPolygonControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStarControlsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStarControlsVisibility(data.SelectedStarControlsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedShapeInnerRatioPercent":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedShapeInnerRatioPercent(data.SelectedShapeInnerRatioPercent, DATA_CHANGED);
                                }
                                break;
                            case "SelectedShapePoints":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedShapePoints(data.SelectedShapePoints, DATA_CHANGED);
                                }
                                break;
                            case "SelectedShapeSides":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedShapeSides(data.SelectedShapeSides, DATA_CHANGED);
                                }
                                break;
                            case "SelectedUnifiedOutline":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedUnifiedOutline(data.SelectedUnifiedOutline, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustSvgHintVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustSvgHintVisibility(data.ImageAdjustSvgHintVisibility, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustVisibility(data.ImageAdjustVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderBleedVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderBleedVisibility(data.SelectedStickerBorderBleedVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderBleed":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderBleed(data.SelectedStickerBorderBleed, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderColorEnabled":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderColorEnabled(data.SelectedStickerBorderColorEnabled, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderColorBrush":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderColorBrush(data.SelectedStickerBorderColorBrush, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderWidthMinDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderWidthMinDisplay(data.SelectedStickerBorderWidthMinDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderWidthMaxDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderWidthMaxDisplay(data.SelectedStickerBorderWidthMaxDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderWidthSmallChangeDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderWidthSmallChangeDisplay(data.SelectedStickerBorderWidthSmallChangeDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderWidthDisplay":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderWidthDisplay(data.SelectedStickerBorderWidthDisplay, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBorderWidthSuffix":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBorderWidthSuffix(data.SelectedStickerBorderWidthSuffix, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCropRasterVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCropRasterVisibility(data.SelectedCropRasterVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBackgroundFillEnabled":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBackgroundFillEnabled(data.SelectedStickerBackgroundFillEnabled, DATA_CHANGED);
                                }
                                break;
                            case "SelectedStickerBackgroundFillBrush":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedStickerBackgroundFillBrush(data.SelectedStickerBackgroundFillBrush, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCropRasterToCutLine":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCropRasterToCutLine(data.SelectedCropRasterToCutLine, DATA_CHANGED);
                                }
                                break;
                            case "HasImageAdjustPreview":
                                if (null != data) 
                                {
                                    bindings.Update_State_HasImageAdjustPreview(data.HasImageAdjustPreview, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustHue":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustHue(data.ImageAdjustHue, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustContrast":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustContrast(data.ImageAdjustContrast, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustBrightness":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustBrightness(data.ImageAdjustBrightness, DATA_CHANGED);
                                }
                                break;
                            case "ImageAdjustSaturation":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageAdjustSaturation(data.ImageAdjustSaturation, DATA_CHANGED);
                                }
                                break;
                            case "ImageLayerSelectedBackground":
                                if (null != data) 
                                {
                                    bindings.Update_State_ImageLayerSelectedBackground(data.ImageLayerSelectedBackground, DATA_CHANGED);
                                }
                                break;
                            case "ActiveStickerVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_ActiveStickerVisibility(data.ActiveStickerVisibility, DATA_CHANGED);
                                }
                                break;
                            case "SelectedCutLayers":
                                if (null != data) 
                                {
                                    bindings.Update_State_SelectedCutLayers(data.SelectedCutLayers, DATA_CHANGED);
                                }
                                break;
                            case "ActiveStickerName":
                                if (null != data) 
                                {
                                    bindings.Update_State_ActiveStickerName(data.ActiveStickerName, DATA_CHANGED);
                                }
                                break;
                            case "ActiveStickerArtSubtitle":
                                if (null != data) 
                                {
                                    bindings.Update_State_ActiveStickerArtSubtitle(data.ActiveStickerArtSubtitle, DATA_CHANGED);
                                }
                                break;
                            case "PrintButtonOpacity":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintButtonOpacity(data.PrintButtonOpacity, DATA_CHANGED);
                                }
                                break;
                            case "LicenseBannerVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_LicenseBannerVisibility(data.LicenseBannerVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PrintQueueVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintQueueVisibility(data.PrintQueueVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PrinterStatusText":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrinterStatusText(data.PrinterStatusText, DATA_CHANGED);
                                }
                                break;
                            case "PrinterStatusVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrinterStatusVisibility(data.PrinterStatusVisibility, DATA_CHANGED);
                                }
                                break;
                            case "PrintQueueMoreText":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintQueueMoreText(data.PrintQueueMoreText, DATA_CHANGED);
                                }
                                break;
                            case "PrintQueueMoreVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintQueueMoreVisibility(data.PrintQueueMoreVisibility, DATA_CHANGED);
                                }
                                break;
                            case "VisiblePrintQueue":
                                if (null != data) 
                                {
                                    bindings.Update_State_VisiblePrintQueue(data.VisiblePrintQueue, DATA_CHANGED);
                                }
                                break;
                            case "ClearFinishedPrintJobsVisibility":
                                if (null != data) 
                                {
                                    bindings.Update_State_ClearFinishedPrintJobsVisibility(data.ClearFinishedPrintJobsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "LicenseBannerMessage":
                                if (null != data) 
                                {
                                    bindings.Update_State_LicenseBannerMessage(data.LicenseBannerMessage, DATA_CHANGED);
                                }
                                break;
                            case "LicenseActionText":
                                if (null != data) 
                                {
                                    bindings.Update_State_LicenseActionText(data.LicenseActionText, DATA_CHANGED);
                                }
                                break;
                            case "PrinterStatusLine1":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrinterStatusLine1(data.PrinterStatusLine1, DATA_CHANGED);
                                }
                                break;
                            case "DeviceIndicatorBrush":
                                if (null != data) 
                                {
                                    bindings.Update_State_DeviceIndicatorBrush(data.DeviceIndicatorBrush, DATA_CHANGED);
                                }
                                break;
                            case "PrinterStatusLine2":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrinterStatusLine2(data.PrinterStatusLine2, DATA_CHANGED);
                                }
                                break;
                            case "CanPrint":
                                if (null != data) 
                                {
                                    bindings.Update_State_CanPrint(data.CanPrint, DATA_CHANGED);
                                }
                                break;
                            case "PrintCopies":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintCopies(data.PrintCopies, DATA_CHANGED);
                                }
                                break;
                            case "PrintActionTitle":
                                if (null != data) 
                                {
                                    bindings.Update_State_PrintActionTitle(data.PrintActionTitle, DATA_CHANGED);
                                }
                                break;
                        }
                    }
                }
            }
        }
    }
}
