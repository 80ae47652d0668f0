using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BriroLia.Controls
{
    /// <summary>
    /// A one-pixel horizontal divider in the app's hairline colour, fading out towards both ends.
    /// </summary>
    public sealed partial class BrandRule : UserControl
    {
        public BrandRule()
        {
            var hairline = (Application.Current.Resources["HairlineStrongBrush"] as SolidColorBrush)?.Color
                ?? Microsoft.UI.Colors.Gray;
            var fade = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0.5), EndPoint = new Windows.Foundation.Point(1, 0.5) };
            fade.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, hairline.R, hairline.G, hairline.B), Offset = 0 });
            fade.GradientStops.Add(new GradientStop { Color = hairline, Offset = 0.15 });
            fade.GradientStops.Add(new GradientStop { Color = hairline, Offset = 0.85 });
            fade.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, hairline.R, hairline.G, hairline.B), Offset = 1 });
            Content = new Border { Height = 1, Background = fade };
        }
    }
}
