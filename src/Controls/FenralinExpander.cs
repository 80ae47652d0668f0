using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BriroLia.Controls
{
    /// <summary>
    /// The inspector's expander: a WinUI Expander (Header, IsExpanded, content) that fills the
    /// panel's width.
    /// </summary>
    public sealed partial class FenralinExpander : Expander
    {
        public FenralinExpander()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
    }
}
