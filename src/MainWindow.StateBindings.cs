/*
 * Connects the main window's controls to properties of the shared State object through data
 * bindings created in code. Each Bind* method receives the controls for one area (progress
 * overlay, canvas toolbar, library panel or view menu). It passes every control and property pair
 * to BindToState along with a string path into State. Most toggles use two-way bindings so that
 * the user's changes write back into State, and display values stay one-way. Several controls
 * often share one State path, so they all follow a single value.
 */
using System.IO;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.Windows.AppLifecycle;
using IOPath = System.IO.Path;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using WinRT.Interop;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>True when this window instance is acting as the relaunched session.</summary>
        public static bool IsRelaunchedInstance { get; private set; }

        /// <summary>Set by the AppInstance.Activated re-entry handler; consumed in the constructor.</summary>
        public static string? PendingRestoreArg { get; set; }

        /// <summary>Binds the job progress overlay to the application state.</summary>
        private void BindProgressOverlay(
            Grid progressOverlay,
            CanvasControl doneCanvas,
            Border activeBorder,
            Border doneBorder,
            TextBlock completionMessageText,
            TextBlock completionDetailText,
            ItemsControl activeLogList,
            ItemsControl doneLogList,
            TextBlock jobStatusText,
            Grid activePhaseGrid,
            TextBlock jobPercentText,
            TextBlock phaseHeroText,
            TextBlock phaseHeroAccentText,
            TextBlock phaseHeroSecondText,
            TextBlock phaseHeroThirdText)
        {
            // The whole overlay's visibility comes from one State value, while its active and done
            // parts each have their own visibility paths.
            BindToState(progressOverlay, UIElement.VisibilityProperty, "ProgressVisibility");
            // The done canvas and the done border share ProgressDoneVisibility, so they appear and
            // disappear together.
            BindToState(doneCanvas, UIElement.VisibilityProperty, "ProgressDoneVisibility");
            BindToState(activeBorder, UIElement.VisibilityProperty, "ProgressActiveVisibility");
            BindToState(doneBorder, UIElement.VisibilityProperty, "ProgressDoneVisibility");
            BindToState(completionMessageText, TextBlock.TextProperty, "CompletionMessage");
            BindToState(completionDetailText, TextBlock.TextProperty, "CompletionDetail");
            // Both log lists take the same JobLogEvents object as ItemsSource, so the active and
            // done views show one set of events.
            BindToState(activeLogList, ItemsControl.ItemsSourceProperty, "JobLogEvents");
            BindToState(doneLogList, ItemsControl.ItemsSourceProperty, "JobLogEvents");
            BindToState(jobStatusText, TextBlock.TextProperty, "JobStatusDisplay");
            BindToState(activePhaseGrid, UIElement.VisibilityProperty, "ProgressActiveVisibility");
            BindToState(jobPercentText, TextBlock.TextProperty, "JobPercentText");
            // Four hero text blocks show the same JobPhaseHero string. Only the accent block also
            // takes its foreground from JobHeroAccentBrush.
            BindToState(phaseHeroText, TextBlock.TextProperty, "JobPhaseHero");
            BindToState(phaseHeroAccentText, TextBlock.TextProperty, "JobPhaseHero");
            BindToState(phaseHeroAccentText, TextBlock.ForegroundProperty, "JobHeroAccentBrush");
            BindToState(phaseHeroSecondText, TextBlock.TextProperty, "JobPhaseHero");
            BindToState(phaseHeroThirdText, TextBlock.TextProperty, "JobPhaseHero");
        }

        /// <summary>Binds the canvas toolbar and document header to the application state.</summary>
        private void BindCanvasToolbar(
            Rectangle cutControlsDivider,
            ToggleButton cutOverlaysToggle,
            ToggleButton sheetBackgroundToggle,
            ToggleButton layoutLockToggle,
            FontIcon layoutLockIcon,
            TextBlock documentNameText,
            TextBlock placementCountText)
        {
            // The divider and the cut-overlays toggle are shown or hidden together through
            // CutControlsVisibility.
            BindToState(cutControlsDivider, UIElement.VisibilityProperty, "CutControlsVisibility");
            BindToState(cutOverlaysToggle, UIElement.VisibilityProperty, "CutControlsVisibility");
            // TwoWay lets a click on the toggle write ShowCutOverlays back to State. The view-menu
            // item binds the same path, so both controls track one value.
            BindToState(cutOverlaysToggle, ToggleButton.IsCheckedProperty, "ShowCutOverlays", BindingMode.TwoWay);
            BindToState(sheetBackgroundToggle, ToggleButton.IsCheckedProperty, "ShowSheetBackground", BindingMode.TwoWay);
            BindToState(layoutLockToggle, ToggleButton.IsCheckedProperty, "LayoutLocked", BindingMode.TwoWay);
            BindToState(layoutLockIcon, FontIcon.GlyphProperty, "LayoutLockGlyph");
            BindToState(documentNameText, TextBlock.TextProperty, "DocumentDisplayName");
            BindToState(placementCountText, TextBlock.TextProperty, "PlacementCountLabel");
            // The placement count takes its text and its visibility from separate State paths, so
            // it can be hidden whatever text it holds.
            BindToState(placementCountText, UIElement.VisibilityProperty, "SheetHasPlacementsVisibility");
        }

        /// <summary>Binds the sticker library panel to the application state.</summary>
        private void BindLibraryPanel(
            StackPanel libraryEmptyPanel,
            ScrollViewer libraryScroller,
            ItemsControl libraryGroupsList,
            TextBlock libraryEmptyText,
            Border libraryCountBadge,
            TextBlock libraryLocationText,
            ProgressRing scanningRing,
            MenuFlyoutItem clearOrCloseLibraryItem,
            TextBlock libraryStickerCountText)
        {
            BindToState(libraryEmptyPanel, UIElement.VisibilityProperty, "LibraryEmptyVisibility");
            BindToState(libraryScroller, UIElement.VisibilityProperty, "LibraryContentVisibility");
            BindToState(libraryGroupsList, ItemsControl.ItemsSourceProperty, "LibraryGroups");
            BindToState(libraryEmptyText, TextBlock.TextProperty, "VocabNoneYet");
            BindToState(libraryCountBadge, UIElement.VisibilityProperty, "LibraryCountBadgeVisibility");
            BindToState(libraryLocationText, TextBlock.TextProperty, "LibraryLocationName");
            // The tooltip is bound to LibraryLocationPath, while the visible text is bound to
            // LibraryLocationName.
            BindToState(libraryLocationText, ToolTipService.ToolTipProperty, "LibraryLocationPath");
            BindToState(scanningRing, UIElement.VisibilityProperty, "ScanningVisibility");
            BindToState(clearOrCloseLibraryItem, MenuFlyoutItem.TextProperty, "ClearOrCloseLibraryLabel");
            BindToState(libraryStickerCountText, TextBlock.TextProperty, "LibraryStickerCount");
        }

        /// <summary>Binds the view menu toggles to the application state.</summary>
        private void BindViewMenu(
            ToggleMenuFlyoutItem cutOverlaysItem,
            ToggleMenuFlyoutItem sheetBackgroundItem,
            ToggleMenuFlyoutItem printColorsItem,
            ToggleMenuFlyoutItem rulersItem,
            ToggleMenuFlyoutItem snapItem,
            ToggleMenuFlyoutItem landscapeItem,
            ToggleMenuFlyoutItem layoutLockItem)
        {
            // These menu toggles share ShowCutOverlays, ShowSheetBackground and LayoutLocked with
            // the toolbar toggles, so a change from either control reaches the same setting.
            BindToState(cutOverlaysItem, ToggleMenuFlyoutItem.IsCheckedProperty, "ShowCutOverlays", BindingMode.TwoWay);
            BindToState(sheetBackgroundItem, ToggleMenuFlyoutItem.IsCheckedProperty, "ShowSheetBackground", BindingMode.TwoWay);
            BindToState(printColorsItem, ToggleMenuFlyoutItem.IsCheckedProperty, "ShowPrintColors", BindingMode.TwoWay);
            BindToState(rulersItem, ToggleMenuFlyoutItem.IsCheckedProperty, "ShowRulers", BindingMode.TwoWay);
            BindToState(snapItem, ToggleMenuFlyoutItem.IsCheckedProperty, "SnapEnabled", BindingMode.TwoWay);
            // Unlike the other items, this one is bound OneWay. The check mark follows
            // CanvasLandscape, but checking the item does not write the value back through this
            // binding.
            BindToState(landscapeItem, ToggleMenuFlyoutItem.IsCheckedProperty, "CanvasLandscape");
            BindToState(layoutLockItem, ToggleMenuFlyoutItem.IsCheckedProperty, "LayoutLocked", BindingMode.TwoWay);
        }

        /// <summary>
        /// Every Bind* method goes through here. The path is a string, so a misspelled or renamed
        /// State property is not caught at compile time. The mode is OneWay unless the caller
        /// passes another.
        /// </summary>
        private void BindToState(DependencyObject target, DependencyProperty property, string path, BindingMode mode = BindingMode.OneWay)
        {
            // A null control is skipped without error, leaving that one value unbound while the
            // rest of its group still binds.
            if (target is null)
            {
                return;
            }

            // Source is set explicitly to the current State object, so the control's DataContext
            // plays no part. If State is later replaced, this binding keeps pointing at the old
            // object.
            BindingOperations.SetBinding(target, property, new Binding
            {
                Source = State,
                Path = new PropertyPath(path),
                Mode = mode,
            });
        }
    }
}
