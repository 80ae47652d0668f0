/*
 * Builds in code the visual tree for one print queue row: a Grid whose children bind one-way to
 * properties of whatever object becomes its DataContext. The buttons and the context menu item
 * also get the item itself in Tag through an empty-path binding, so a click handler can tell which
 * item was acted on. Whether a reprint is possible shows in two places: the menu item's enabled
 * state and the reprint button's visibility.
 */
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using WinRT.Interop;
namespace BriroLia.Views
{
    public sealed partial class InspectorView : UserControl
    {
        /// <summary>
        /// Builds the row shown for one print queue item. The row's DataContext is the item.
        /// </summary>
        internal static Grid CreatePrintQueueItemView()
        {
            // No child gets a Grid row or column here, so each one sits in the first cell.
            var root = new Grid();

            var reprintMenuItem = new MenuFlyoutItem();
            BindOneWay(reprintMenuItem, Control.IsEnabledProperty, "CanReprint");
            // A Binding with no path hands Tag the whole DataContext object rather than one of its
            // properties.
            reprintMenuItem.SetBinding(FrameworkElement.TagProperty, new Binding());
            root.ContextFlyout = new MenuFlyout { Items = { reprintMenuItem } };
            // Items in a flyout are outside the Grid's visual tree and so do not inherit its
            // DataContext. This handler copies each new value across, so the CanReprint and Tag
            // bindings follow the current item.
            root.DataContextChanged += (sender, args) => reprintMenuItem.DataContext = args.NewValue;

            var leadingButton = new Button();
            leadingButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            root.Children.Add(leadingButton);

            var reprintButton = new Button();
            reprintButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            BindOneWay(reprintButton, UIElement.VisibilityProperty, "ReprintVisibility");
            root.Children.Add(reprintButton);

            var trailingButton = new Button();
            trailingButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            root.Children.Add(trailingButton);

            var thumbnail = new Image();
            BindOneWay(thumbnail, Image.SourceProperty, "Thumbnail");
            BindOneWay(thumbnail, UIElement.VisibilityProperty, "ThumbnailVisibility");
            root.Children.Add(thumbnail);

            var helpText = new TextBlock();
            BindOneWay(helpText, TextBlock.TextProperty, "HelpText");
            root.Children.Add(helpText);

            var statusIcon = new FontIcon();
            BindOneWay(statusIcon, FontIcon.GlyphProperty, "StatusGlyph");
            // The icon and the percent text both bind TintBrush, so they always share one color.
            BindOneWay(statusIcon, IconElement.ForegroundProperty, "TintBrush");
            root.Children.Add(statusIcon);

            var percentText = new TextBlock();
            BindOneWay(percentText, TextBlock.TextProperty, "PercentText");
            BindOneWay(percentText, TextBlock.ForegroundProperty, "TintBrush");
            BindOneWay(percentText, UIElement.VisibilityProperty, "ActiveVisibility");
            root.Children.Add(percentText);

            var titleText = new TextBlock();
            BindOneWay(titleText, TextBlock.TextProperty, "Title");
            root.Children.Add(titleText);

            var subtitleText = new TextBlock();
            BindOneWay(subtitleText, TextBlock.TextProperty, "Subtitle");
            root.Children.Add(subtitleText);

            return root;
        }

        /// <summary>
        /// A OneWay binding follows the source when it raises change notifications and never writes
        /// values back to it.
        /// </summary>
        private static void BindOneWay(FrameworkElement target, DependencyProperty property, string path)
        {
            target.SetBinding(property, new Binding
            {
                Path = new PropertyPath(path),
                Mode = BindingMode.OneWay
            });
        }
    }

}
