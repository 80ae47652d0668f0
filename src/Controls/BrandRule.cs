using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BriroLia.Controls
{
    /// <summary>
    /// A one-pixel horizontal divider in the app's hairline colour, stretched to the width it is
    /// given.
    /// </summary>
    public sealed partial class BrandRule : UserControl
    {
        public BrandRule()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            Content = new Border
            {
                Height = 1,
                Background = (Brush)Application.Current.Resources["HairlineBrush"],
            };
        }
    }
}
