using Microsoft.UI.Xaml.Controls;

namespace BriroLia.Views;

public sealed partial class InspectorView : UserControl
{
}
