/*
 * Pushes the current inspector State onto the named XAML controls in one pass, one way only: state
 * values are written into controls, and nothing is read back here. UpdateStateBindings does
 * nothing when State is null. Otherwise it overwrites selection, visibility, enablement, range,
 * step, suffix and value settings for every section of the inspector. Most numeric settings drive
 * a slider and a paired value box, and both are fed from the same state property so they agree. It
 * reads only the State properties and keeps no state of its own, so calling it again simply
 * reapplies the latest snapshot.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.AppLifecycle;
using BriroLia.Controls;
using BriroLia.Models;
using BriroLia.Services;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRT.Interop;
namespace BriroLia.Views;

public sealed partial class InspectorView : UserControl
{
    private void UpdateStateBindings()
    {
        // State is read once into a local, so every assignment below comes from the same object
        // even if the property is replaced while this method runs.
        var state = State;
        // Without state there is nothing to show, so the controls keep whatever they last
        // displayed rather than being cleared.
        if (state == null)
        {
            return;
        }

        // The layout selector and the print selector both mirror one selected placement, so
        // changing it in either place shows up in both after the next update.
        PlacementSelector.SelectedItem = state.SelectedPlacement;
        PrintPlacementSelector.SelectedItem = state.SelectedPlacement;

        // The item list is replaced before the selection is set, so the selected media option is
        // looked up in the new list rather than the old one.
        MediaOptionSelector.ItemsSource = state.MediaOptions;
        MediaOptionSelector.SelectedItem = state.SelectedMediaOption;

        AlignButtonsPanel.Visibility = state.AlignControlsVisibility;
        AlignFieldsPanel.Visibility = state.AlignControlsVisibility;

        SplitStickerButton.Visibility = state.SplitStickerVisibility;
        SelectedStickerNameText.Text = state.SelectedStickerName ?? string.Empty;
        CutPathControlsPanel.Visibility = state.SelectedCutPathControlsVisibility;

        // Turning off hit testing leaves the transform fields visible but stops pointer input
        // while the transform is locked.
        TransformFieldsPanel.IsHitTestVisible = state.TransformFieldsUnlocked;
        RotationField.Value = state.SelectedRotationDisplay;

        LockAspectToggle.IsChecked = state.LockAspectRatio;
        LockAspectToggle.Visibility = state.LockAspectToggleVisibility;
        LockAspectDivider.Visibility = state.LockAspectToggleVisibility;
        LockAspectIcon.Glyph = state.LockAspectGlyph ?? string.Empty;

        WidthField.Suffix = state.SelectedWSuffix;
        WidthField.Value = state.SelectedWDisplay;

        // Width and height use the step size as their minimum, so neither can be stepped down to
        // zero. For example, a step of 0.5 gives a smallest size of 0.5 and lets the size change
        // by 0.5 per step.
        WidthField.Minimum = state.TransformSmallChangeDisplay;
        WidthField.SmallChange = state.TransformSmallChangeDisplay;
        HeightField.Minimum = state.TransformSmallChangeDisplay;
        HeightField.SmallChange = state.TransformSmallChangeDisplay;
        XField.SmallChange = state.TransformSmallChangeDisplay;
        YField.SmallChange = state.TransformSmallChangeDisplay;

        // Width and height share one upper bound, while X and Y below share a separate lower and
        // upper bound.
        WidthField.Maximum = state.TransformSizeMaxDisplay;
        HeightField.Maximum = state.TransformSizeMaxDisplay;

        HeightField.Suffix = state.SelectedHSuffix;
        HeightField.Value = state.SelectedHDisplay;

        XField.Suffix = state.SelectedXSuffix;
        XField.Value = state.SelectedXDisplay;

        XField.Minimum = state.TransformMinDisplay;
        YField.Minimum = state.TransformMinDisplay;
        XField.Maximum = state.TransformMaxDisplay;
        YField.Maximum = state.TransformMaxDisplay;

        YField.Suffix = state.SelectedYSuffix;
        YField.Value = state.SelectedYDisplay;

        // Which panels appear depends only on the visibility values that State has already
        // computed, so this method does not decide which layer or shape kind is selected.
        UnifiedOutlineRow.Visibility = state.UnifiedOutlineRowVisibility;
        SelectCutLayerHint.Visibility = state.SelectCutLayerHintVisibility;
        CutLayerControlsPanel.Visibility = state.SelectedCutLayerControlsVisibility;
        ShapeControlsPanel.Visibility = state.SelectedShapeControlsVisibility;
        SingleOutlineRow.Visibility = state.SelectedSingleOutlineVisibility;
        PathEditingPanel.Visibility = state.PathEditingVisibility;
        MarginPreviewWarning.Visibility = state.MarginPreviewWarningVisibility;

        // For each slider section, Minimum, Maximum and StepFrequency are set before Value. A
        // slider clamps its value to its current range, so setting the new range first stops the
        // new value from being cut down to the old limits.
        PeelTabLateralOffsetSlider.Minimum = state.SelectedPeelTabLateralOffsetMinDisplay;
        PeelTabLateralOffsetValue.Minimum = state.SelectedPeelTabLateralOffsetMinDisplay;
        PeelTabLateralOffsetSlider.Maximum = state.SelectedPeelTabLateralOffsetMaxDisplay;
        PeelTabLateralOffsetValue.Maximum = state.SelectedPeelTabLateralOffsetMaxDisplay;
        PeelTabLateralOffsetSlider.StepFrequency = state.SelectedPeelTabLateralOffsetSmallChangeDisplay;
        PeelTabLateralOffsetSlider.Value = state.SelectedPeelTabLateralOffsetDisplay;
        PeelTabLateralOffsetValue.Value = state.SelectedPeelTabLateralOffsetDisplay;
        // Suffix texts fall back to an empty string when State has no suffix, so the label shows
        // nothing instead of an old unit.
        PeelTabLateralOffsetSuffixText.Text = state.SelectedPeelTabLateralOffsetSuffix ?? string.Empty;

        PeelTabRadiusSlider.Minimum = state.SelectedPeelTabRadiusMinDisplay;
        PeelTabRadiusValue.Minimum = state.SelectedPeelTabRadiusMinDisplay;
        PeelTabRadiusSlider.Maximum = state.SelectedPeelTabRadiusMaxDisplay;
        PeelTabRadiusValue.Maximum = state.SelectedPeelTabRadiusMaxDisplay;
        PeelTabRadiusSlider.StepFrequency = state.SelectedPeelTabSmallChangeDisplay;
        PeelTabRadiusSlider.Value = state.SelectedPeelTabRadiusDisplay;
        PeelTabRadiusValue.Value = state.SelectedPeelTabRadiusDisplay;
        PeelTabRadiusSuffixText.Text = state.SelectedPeelTabRadiusSuffix ?? string.Empty;

        PeelTabToggle.IsOn = state.SelectedPeelTabEnabled;

        // Bake and union are enabled only from the State flags, which means any rule about when
        // these actions make sense lives in State, not in this view.
        BakeMarginButton.IsEnabled = state.CanBakeCutLayerMargin;
        UnionCutLayersButton.IsEnabled = state.CanUnionCutLayers;

        CornerRadiusSlider.Minimum = state.SelectedCutLayerCornerRadiusMinDisplay;
        CornerRadiusValue.Minimum = state.SelectedCutLayerCornerRadiusMinDisplay;
        CornerRadiusSlider.Maximum = state.SelectedCutLayerCornerRadiusMaxDisplay;
        CornerRadiusValue.Maximum = state.SelectedCutLayerCornerRadiusMaxDisplay;
        CornerRadiusSlider.StepFrequency = state.SelectedCutLayerCornerRadiusSmallChangeDisplay;
        CornerRadiusSlider.Value = state.SelectedCutLayerCornerRadiusDisplay;
        CornerRadiusValue.Value = state.SelectedCutLayerCornerRadiusDisplay;
        CornerRadiusSuffixText.Text = state.SelectedCutLayerCornerRadiusSuffix ?? string.Empty;

        CutMarginSlider.Minimum = state.SelectedCutLayerMarginMinDisplay;
        CutMarginValue.Minimum = state.SelectedCutLayerMarginMinDisplay;
        CutMarginSlider.Maximum = state.SelectedCutLayerMarginMaxDisplay;
        CutMarginValue.Maximum = state.SelectedCutLayerMarginMaxDisplay;
        CutMarginSlider.StepFrequency = state.SelectedCutLayerMarginSmallChangeDisplay;
        CutMarginSlider.Value = state.SelectedCutLayerMarginDisplay;
        CutMarginValue.Value = state.SelectedCutLayerMarginDisplay;
        CutMarginSuffixText.Text = state.SelectedCutLayerMarginSuffix ?? string.Empty;

        MergeSingleOutlineToggle.IsOn = state.SelectedMergeSingleOutline;

        PolygonControlsPanel.Visibility = state.SelectedPolygonControlsVisibility;
        StarInnerRatioRow.Visibility = state.SelectedStarControlsVisibility;
        StarPointsRow.Visibility = state.SelectedStarControlsVisibility;

        // The star and polygon controls take only their values here, not a range or step, so their
        // limits come from wherever the controls are declared.
        InnerRatioSlider.Value = state.SelectedShapeInnerRatioPercent;
        InnerRatioValue.Value = state.SelectedShapeInnerRatioPercent;
        PointsSlider.Value = state.SelectedShapePoints;
        PointsValue.Value = state.SelectedShapePoints;
        SidesSlider.Value = state.SelectedShapeSides;
        SidesValue.Value = state.SelectedShapeSides;

        UnifiedOutlineToggle.IsOn = state.SelectedUnifiedOutline;

        // The image adjust header and panel share one visibility value, and the hint next to them
        // has a visibility value of its own.
        ImageAdjustSvgHint.Visibility = state.ImageAdjustSvgHintVisibility;
        ImageAdjustHeader.Visibility = state.ImageAdjustVisibility;
        ImageAdjustPanel.Visibility = state.ImageAdjustVisibility;

        BorderBleedRow.Visibility = state.SelectedStickerBorderBleedVisibility;
        BorderBleedToggle.IsOn = state.SelectedStickerBorderBleed;

        BorderColorButton.IsEnabled = state.SelectedStickerBorderColorEnabled;
        // The swatch brush comes straight from State, so the displayed colour changes only when
        // State supplies a different brush.
        BorderColorSwatch.Background = state.SelectedStickerBorderColorBrush;

        BorderWidthSlider.Minimum = state.SelectedStickerBorderWidthMinDisplay;
        BorderWidthValue.Minimum = state.SelectedStickerBorderWidthMinDisplay;
        BorderWidthSlider.Maximum = state.SelectedStickerBorderWidthMaxDisplay;
        BorderWidthValue.Maximum = state.SelectedStickerBorderWidthMaxDisplay;
        BorderWidthSlider.StepFrequency = state.SelectedStickerBorderWidthSmallChangeDisplay;
        BorderWidthSlider.Value = state.SelectedStickerBorderWidthDisplay;
        BorderWidthValue.Value = state.SelectedStickerBorderWidthDisplay;
        BorderWidthSuffixText.Text = state.SelectedStickerBorderWidthSuffix ?? string.Empty;

        CropRasterRow.Visibility = state.SelectedCropRasterVisibility;
        BackgroundFillToggle.IsOn = state.SelectedStickerBackgroundFillEnabled;
        BackgroundFillSwatch.Background = state.SelectedStickerBackgroundFillBrush;
        CropRasterToggle.IsOn = state.SelectedCropRasterToCutLine;

        // The preview button follows HasImageAdjustPreview on its own, separately from the
        // visibility of the adjustment panel.
        ImageAdjustPreviewButton.IsEnabled = state.HasImageAdjustPreview;

        // Each of the four image adjustments writes one value to both its slider and its box.
        // These have no range set here, so the values rely on the ranges declared on the controls.
        HueSlider.Value = state.ImageAdjustHue;
        HueValue.Value = state.ImageAdjustHue;
        ContrastSlider.Value = state.ImageAdjustContrast;
        ContrastValue.Value = state.ImageAdjustContrast;
        BrightnessSlider.Value = state.ImageAdjustBrightness;
        BrightnessValue.Value = state.ImageAdjustBrightness;
        SaturationSlider.Value = state.ImageAdjustSaturation;
        SaturationValue.Value = state.ImageAdjustSaturation;

        // The image layer row takes both its highlight background and its visibility from State,
        // so whether it looks selected is decided outside this view.
        ImageLayerRow.Background = state.ImageLayerSelectedBackground;
        ImageLayerRow.Visibility = state.ActiveStickerVisibility;

        // The cut layer list is rebound on every update, so the displayed rows are whatever
        // collection SelectedCutLayers returns at the time of the call.
        CutLayersList.ItemsSource = state.SelectedCutLayers;

        ActiveStickerNameText.Text = state.ActiveStickerName ?? string.Empty;
        ActiveStickerSubtitleText.Text = state.ActiveStickerArtSubtitle ?? string.Empty;

        // Only the opacity of the print button is set here, and its IsEnabled setting is not
        // touched in this method.
        PrintButton.Opacity = state.PrintButtonOpacity;
        LicenseBanner.Visibility = state.LicenseBannerVisibility;
        PrintQueuePanel.Visibility = state.PrintQueueVisibility;

        // Printer status text and its visibility are applied together, with an empty string used
        // when there is no status text.
        PrinterStatusLabel.Text = state.PrinterStatusText ?? string.Empty;
        PrinterStatusLabel.Visibility = state.PrinterStatusVisibility;
    }
}
