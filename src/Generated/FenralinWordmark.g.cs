// Stands in for the XAML compiler's output where that compiler can't run (see DESIGN §2).
// Kept in step with Controls/FenralinWordmark.xaml.
namespace BriroLia.Controls
{
    partial class FenralinWordmark : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private global::Microsoft.UI.Xaml.Controls.Grid Root;
        private global::Microsoft.UI.Xaml.Media.CompositeTransform GroupTransform;
        private global::Microsoft.UI.Xaml.VisualStateGroup HoverStates;
        private global::Microsoft.UI.Xaml.VisualState Normal;
        private global::Microsoft.UI.Xaml.VisualState Hovered;
        private global::Microsoft.UI.Xaml.Controls.Image YellowImage;
        private global::Microsoft.UI.Xaml.Media.CompositeTransform YellowTransform;
        private global::Microsoft.UI.Xaml.Controls.Image MagentaImage;
        private global::Microsoft.UI.Xaml.Media.CompositeTransform MagentaTransform;
        private global::Microsoft.UI.Xaml.Controls.Image CyanImage;
        private global::Microsoft.UI.Xaml.Media.CompositeTransform CyanTransform;
        private global::Microsoft.UI.Xaml.Controls.Image OutlineImage;
        private global::Microsoft.UI.Xaml.Media.CompositeTransform OutlineTransform;
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Controls/FenralinWordmark.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 2:
                this.Root = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                this.Root.PointerEntered += this.Root_PointerEntered;
                this.Root.PointerExited += this.Root_PointerExited;
                break;
            case 3:
                this.GroupTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>(target);
                break;
            case 4:
                this.HoverStates = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.VisualStateGroup>(target);
                break;
            case 5:
                this.Normal = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.VisualState>(target);
                break;
            case 6:
                this.Hovered = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.VisualState>(target);
                break;
            case 7:
                this.YellowImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 8:
                this.YellowTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>(target);
                break;
            case 9:
                this.MagentaImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 10:
                this.MagentaTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>(target);
                break;
            case 11:
                this.CyanImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 12:
                this.CyanTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>(target);
                break;
            case 13:
                this.OutlineImage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 14:
                this.OutlineTransform = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.CompositeTransform>(target);
                break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
    }
}
